// Stand-in for nopCommerce's Nop.Core IWebHelper, IStoreContext and IWorkContext, over the current request and the in-memory repositories.
using Microsoft.AspNetCore.Http;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Stores;
using Nop.Core.Domain.Vendors;
using Nop.Data;

namespace Nop.Core
{
    public interface IWebHelper
    {
        string GetStoreLocation();

        T QueryString<T>(string name);
    }

    public interface IStoreContext
    {
        Task<Store> GetCurrentStoreAsync();

        Task<int> GetActiveStoreScopeConfigurationAsync();
    }

    public interface IWorkContext
    {
        Task<Customer> GetCurrentCustomerAsync();

        Task SetCurrentCustomerAsync(Customer customer = null);

        Task<Vendor> GetCurrentVendorAsync();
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

        public string GetStoreLocation()
        {
            var request = _httpContextAccessor.HttpContext?.Request;
            if (request == null || !request.Host.HasValue)
            {
                var url = _storeRepository.Table.FirstOrDefault()?.Url ?? "http://localhost/";
                return url.EndsWith('/') ? url : url + "/";
            }

            return $"{request.Scheme}://{request.Host}{request.PathBase}/";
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

        /// <summary>
        /// Gives null when no store exists, where nopCommerce throws. It also matches the request
        /// host against the store URL, whereas nopCommerce matches Hosts only.
        /// </summary>
        public Task<Store> GetCurrentStoreAsync()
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
                    return Task.FromResult(byHost);
            }

            return Task.FromResult(stores.FirstOrDefault());
        }

        /// <summary>
        /// Read from the query string or a cookie here. nopCommerce reads a customer attribute and
        /// gives 0 when fewer than two stores exist.
        /// </summary>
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
        // the customer the host signed in (its admin); one for the whole host
        private Customer _currentCustomer;

        /// <summary>
        /// Null until SetCurrentCustomerAsync is called; nopCommerce creates a guest customer
        /// instead.
        /// </summary>
        public Task<Customer> GetCurrentCustomerAsync()
        {
            return Task.FromResult(_currentCustomer);
        }

        public Task SetCurrentCustomerAsync(Customer customer = null)
        {
            _currentCustomer = customer;
            return Task.CompletedTask;
        }

        // the signed-in admin is no vendor
        public Task<Vendor> GetCurrentVendorAsync()
        {
            // nopCommerce gives the current customer's active vendor; this stub always gives null.
            return Task.FromResult<Vendor>(null);
        }
    }
}
