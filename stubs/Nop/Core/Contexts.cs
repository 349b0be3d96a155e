// Stand-in for nopCommerce's Nop.Core IWebHelper, IStoreContext and IWorkContext, over the current request and the in-memory repositories.
using Microsoft.AspNetCore.Http;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Stores;
using Nop.Core.Domain.Vendors;
using Nop.Data;

namespace Nop.Core
{
    public interface IWebHelper
    {
        string GetStoreLocation(bool? useSsl = null);

        T QueryString<T>(string name);
    }

    public interface IStoreContext
    {
        Store GetCurrentStore();

        Task<Store> GetCurrentStoreAsync();

        Task<int> GetActiveStoreScopeConfigurationAsync();
    }

    public interface IWorkContext
    {
        Task<Customer> GetCurrentCustomerAsync();

        Task SetCurrentCustomerAsync(Customer customer = null);

        Task<Vendor> GetCurrentVendorAsync();

        Task<Currency> GetWorkingCurrencyAsync();
    }

    public class WebHelper : IWebHelper
    {
        private readonly IHttpContextAccessor _httpContextAccessor;
        private readonly IRepository<Store> _storeRepository;

        public WebHelper(IHttpContextAccessor httpContextAccessor, IRepository<Store> storeRepository)
        {
            _httpContextAccessor = httpContextAccessor;
            _storeRepository = storeRepository;
        }

        public string GetStoreLocation(bool? useSsl = null)
        {
            var request = _httpContextAccessor.HttpContext?.Request;
            if (request == null || !request.Host.HasValue)
            {
                var url = _storeRepository.Table.FirstOrDefault()?.Url ?? "http://localhost/";
                return url.EndsWith('/') ? url : url + "/";
            }

            var scheme = useSsl switch
            {
                true => Uri.UriSchemeHttps,
                false => Uri.UriSchemeHttp,
                _ => request.Scheme
            };

            return $"{scheme}://{request.Host}{request.PathBase}/";
        }

        public T QueryString<T>(string name)
        {
            var request = _httpContextAccessor.HttpContext?.Request;
            if (request == null || string.IsNullOrEmpty(request.Query[name]))
                return default;

            return CommonHelper.To<T>(request.Query[name].ToString());
        }
    }

    public class StoreContext : IStoreContext
    {
        // query parameter or cookie naming the store whose settings the admin edits (0 = all stores)
        public const string StoreScopeName = "storeScope";

        private readonly IHttpContextAccessor _httpContextAccessor;
        private readonly IRepository<Store> _storeRepository;

        public StoreContext(IHttpContextAccessor httpContextAccessor, IRepository<Store> storeRepository)
        {
            _httpContextAccessor = httpContextAccessor;
            _storeRepository = storeRepository;
        }

        public Store GetCurrentStore()
        {
            var stores = _storeRepository.Table.OrderBy(store => store.Id).ToList();
            var host = _httpContextAccessor.HttpContext?.Request.Host.Host;

            if (!string.IsNullOrEmpty(host))
            {
                var byHost = stores.FirstOrDefault(store =>
                    (store.Hosts ?? string.Empty).Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                        .Contains(host, StringComparer.OrdinalIgnoreCase)
                    || (Uri.TryCreate(store.Url, UriKind.Absolute, out var url) && url.Host.Equals(host, StringComparison.OrdinalIgnoreCase)));
                if (byHost != null)
                    return byHost;
            }

            return stores.FirstOrDefault();
        }

        public Task<Store> GetCurrentStoreAsync()
        {
            return Task.FromResult(GetCurrentStore());
        }

        public Task<int> GetActiveStoreScopeConfigurationAsync()
        {
            var request = _httpContextAccessor.HttpContext?.Request;
            var value = request == null ? null : request.Query[StoreScopeName].FirstOrDefault() ?? request.Cookies[StoreScopeName];

            if (int.TryParse(value, out var storeId) && _storeRepository.Table.Any(store => store.Id == storeId))
                return Task.FromResult(storeId);

            return Task.FromResult(0);
        }
    }

    public class WorkContext : IWorkContext
    {
        private readonly IRepository<Currency> _currencyRepository;

        public WorkContext(IRepository<Currency> currencyRepository)
        {
            _currencyRepository = currencyRepository;
        }

        // the customer the host signed in (its admin); one for the whole host
        public Customer CurrentCustomer { get; set; }

        public Task<Customer> GetCurrentCustomerAsync()
        {
            return Task.FromResult(CurrentCustomer);
        }

        public Task SetCurrentCustomerAsync(Customer customer = null)
        {
            CurrentCustomer = customer;
            return Task.CompletedTask;
        }

        // the signed-in admin is no vendor
        public Task<Vendor> GetCurrentVendorAsync()
        {
            return Task.FromResult<Vendor>(null);
        }

        public Task<Currency> GetWorkingCurrencyAsync()
        {
            return Task.FromResult(_currencyRepository.Table.OrderBy(currency => currency.Id).FirstOrDefault()
                                   ?? new Currency { Name = "US Dollar", CurrencyCode = "USD", Rate = 1 });
        }
    }
}
