// Stand-in for nopCommerce's Nop.Services.Common/Customers/Directory/Stores: generic attributes, addresses, customers,
// countries, states, currencies, measures and stores, each read from its repository.
using Nop.Core;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Stores;
using Nop.Data;
using Nop.Services.Plugins;

namespace Nop.Services.Common
{
    /// <summary>A value kept for an entity (entity type name + id + key + store).</summary>
    public class GenericAttribute : BaseEntity
    {
        public int EntityId { get; set; }
        public string KeyGroup { get; set; }
        public string Key { get; set; }
        public string Value { get; set; }
        public int StoreId { get; set; }
    }

    public interface IGenericAttributeService
    {
        Task<TPropType> GetAttributeAsync<TPropType>(BaseEntity entity, string key, int storeId = 0, TPropType defaultValue = default);

        Task SaveAttributeAsync<TPropType>(BaseEntity entity, string key, TPropType value);
    }

    public class GenericAttributeService : IGenericAttributeService
    {
        private readonly IRepository<GenericAttribute> _genericAttributeRepository;

        public GenericAttributeService(IRepository<GenericAttribute> genericAttributeRepository)
        {
            _genericAttributeRepository = genericAttributeRepository;
        }

        private GenericAttribute Find(BaseEntity entity, string key, int storeId)
        {
            var keyGroup = entity.GetType().Name;
            return _genericAttributeRepository.Table.FirstOrDefault(a => a.EntityId == entity.Id && a.KeyGroup == keyGroup
                && a.StoreId == storeId && string.Equals(a.Key, key, StringComparison.OrdinalIgnoreCase));
        }

        public virtual Task<TPropType> GetAttributeAsync<TPropType>(BaseEntity entity, string key, int storeId = 0, TPropType defaultValue = default)
        {
            var attribute = Find(entity, key, storeId);
            if (attribute == null || string.IsNullOrEmpty(attribute.Value))
                return Task.FromResult(defaultValue);

            return Task.FromResult((TPropType)NopServicesStandIn.FromStoredText(attribute.Value, typeof(TPropType)));
        }

        public virtual async Task SaveAttributeAsync<TPropType>(BaseEntity entity, string key, TPropType value)
        {
            var text = NopServicesStandIn.ToStoredText(value);
            // Always store 0: unlike nop's method, there is no storeId parameter.
            var attribute = Find(entity, key, 0);
            if (attribute == null)
            {
                if (!string.IsNullOrWhiteSpace(text))
                    await _genericAttributeRepository.InsertAsync(new GenericAttribute { EntityId = entity.Id, KeyGroup = entity.GetType().Name, Key = key, Value = text });
            }
            else if (string.IsNullOrWhiteSpace(text))
                await _genericAttributeRepository.DeleteAsync(attribute);
            else
            {
                attribute.Value = text;
                await _genericAttributeRepository.UpdateAsync(attribute);
            }
        }
    }

    public interface IAddressService
    {
        Task<Address> GetAddressByIdAsync(int addressId);
    }

    public class AddressService : IAddressService
    {
        private readonly IRepository<Address> _addressRepository;

        public AddressService(IRepository<Address> addressRepository)
        {
            _addressRepository = addressRepository;
        }

        public virtual Task<Address> GetAddressByIdAsync(int addressId) => _addressRepository.GetByIdAsync(addressId);
    }

    public interface IMiscPlugin : IPlugin
    {
    }
}

namespace Nop.Services.Customers
{
    /// <summary>A customer's role (nop keeps it in Nop.Core.Domain.Customers).</summary>
    public class CustomerCustomerRoleMapping : BaseEntity
    {
        public int CustomerId { get; set; }
        public int CustomerRoleId { get; set; }
    }

    public interface ICustomerService
    {
        Task<IList<CustomerRole>> GetCustomerRolesAsync(Customer customer);
    }

    public class CustomerService : ICustomerService
    {
        private readonly IRepository<CustomerRole> _customerRoleRepository;
        private readonly IRepository<CustomerCustomerRoleMapping> _customerRoleMappingRepository;

        public CustomerService(IRepository<CustomerRole> customerRoleRepository, IRepository<CustomerCustomerRoleMapping> customerRoleMappingRepository)
        {
            _customerRoleRepository = customerRoleRepository;
            _customerRoleMappingRepository = customerRoleMappingRepository;
        }

        public virtual Task<IList<CustomerRole>> GetCustomerRolesAsync(Customer customer)
        {
            // Inactive roles are returned too; nop's default returns only active roles.
            var roleIds = _customerRoleMappingRepository.Table.Where(m => m.CustomerId == customer.Id).Select(m => m.CustomerRoleId).ToList();
            return Task.FromResult<IList<CustomerRole>>(_customerRoleRepository.Table.Where(r => roleIds.Contains(r.Id)).ToList());
        }
    }
}

namespace Nop.Services.Directory
{
    public interface ICountryService
    {
        Task<Country> GetCountryByIdAsync(int countryId);

        Task<Country> GetCountryByAddressAsync(Address address);
    }

    public class CountryService : ICountryService
    {
        private readonly IRepository<Country> _countryRepository;

        public CountryService(IRepository<Country> countryRepository)
        {
            _countryRepository = countryRepository;
        }

        public virtual Task<Country> GetCountryByIdAsync(int countryId) => _countryRepository.GetByIdAsync(countryId);

        public virtual Task<Country> GetCountryByAddressAsync(Address address) => _countryRepository.GetByIdAsync(address?.CountryId);
    }

    public interface IStateProvinceService
    {
        Task<StateProvince> GetStateProvinceByAddressAsync(Address address);
    }

    public class StateProvinceService : IStateProvinceService
    {
        private readonly IRepository<StateProvince> _stateProvinceRepository;

        public StateProvinceService(IRepository<StateProvince> stateProvinceRepository)
        {
            _stateProvinceRepository = stateProvinceRepository;
        }

        public virtual Task<StateProvince> GetStateProvinceByAddressAsync(Address address) => _stateProvinceRepository.GetByIdAsync(address?.StateProvinceId);
    }

    public interface ICurrencyService
    {
        Task<Currency> GetCurrencyByIdAsync(int currencyId);
    }

    public class CurrencyService : ICurrencyService
    {
        private readonly IRepository<Currency> _currencyRepository;

        public CurrencyService(IRepository<Currency> currencyRepository)
        {
            _currencyRepository = currencyRepository;
        }

        public virtual Task<Currency> GetCurrencyByIdAsync(int currencyId) => _currencyRepository.GetByIdAsync(currencyId);
    }

    public interface IMeasureService
    {
        Task<MeasureDimension> GetMeasureDimensionByIdAsync(int measureDimensionId);

        Task<MeasureWeight> GetMeasureWeightByIdAsync(int measureWeightId);
    }

    public class MeasureService : IMeasureService
    {
        private readonly IRepository<MeasureDimension> _measureDimensionRepository;
        private readonly IRepository<MeasureWeight> _measureWeightRepository;

        public MeasureService(IRepository<MeasureDimension> measureDimensionRepository, IRepository<MeasureWeight> measureWeightRepository)
        {
            _measureDimensionRepository = measureDimensionRepository;
            _measureWeightRepository = measureWeightRepository;
        }

        public virtual Task<MeasureDimension> GetMeasureDimensionByIdAsync(int measureDimensionId) => _measureDimensionRepository.GetByIdAsync(measureDimensionId);

        public virtual Task<MeasureWeight> GetMeasureWeightByIdAsync(int measureWeightId) => _measureWeightRepository.GetByIdAsync(measureWeightId);
    }
}

namespace Nop.Services.Stores
{
    public interface IStoreService
    {
        Task<Store> GetStoreByIdAsync(int storeId);

        Task<IList<Store>> GetAllStoresAsync();
    }

    public class StoreService : IStoreService
    {
        private readonly IRepository<Store> _storeRepository;

        public StoreService(IRepository<Store> storeRepository)
        {
            _storeRepository = storeRepository;
        }

        public virtual Task<Store> GetStoreByIdAsync(int storeId) => _storeRepository.GetByIdAsync(storeId);

        /// <summary>
        /// Ordered by Id only; nop orders by display order, then Id.
        /// </summary>
        public virtual Task<IList<Store>> GetAllStoresAsync() => _storeRepository.GetAllAsync(query => query.OrderBy(s => s.Id));
    }
}
