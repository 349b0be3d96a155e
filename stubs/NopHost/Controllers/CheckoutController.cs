// NopHost stand-in host: the checkout's shipping step, as nopCommerce's shipping service does it: the customer's cart, the
// shipping address and the store's shipping origin put to every active shipping rate method.
using Microsoft.AspNetCore.Mvc;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Shipping;
using Nop.Data;
using Nop.Services.Common;
using Nop.Services.Directory;
using Nop.Services.Shipping;

namespace NopHost.Controllers;

public class CheckoutController : Controller
{
    private readonly IRepository<ShoppingCartItem> _shoppingCartRepository;
    private readonly IRepository<Product> _productRepository;
    private readonly IAddressService _addressService;
    private readonly ICountryService _countryService;
    private readonly IStoreContext _storeContext;
    private readonly IShippingPluginManager _shippingPluginManager;
    private readonly ShippingSettings _shippingSettings;

    public CheckoutController(IRepository<ShoppingCartItem> shoppingCartRepository,
        IRepository<Product> productRepository,
        IAddressService addressService,
        ICountryService countryService,
        IStoreContext storeContext,
        IShippingPluginManager shippingPluginManager,
        ShippingSettings shippingSettings)
    {
        _shoppingCartRepository = shoppingCartRepository;
        _productRepository = productRepository;
        _addressService = addressService;
        _countryService = countryService;
        _storeContext = storeContext;
        _shippingPluginManager = shippingPluginManager;
        _shippingSettings = shippingSettings;
    }

    [HttpGet("Checkout/ShippingOptions")]
    public async Task<IActionResult> ShippingOptions(int customerId, int shippingAddressId)
    {
        var store = await _storeContext.GetCurrentStoreAsync();
        var origin = await _addressService.GetAddressByIdAsync(_shippingSettings.ShippingOriginAddressId);

        // the cart's ship-enabled items
        var request = new GetShippingOptionRequest
        {
            Items = _shoppingCartRepository.Table.Where(item => item.CustomerId == customerId && item.StoreId == store.Id).ToList()
                .Select(item => new GetShippingOptionRequest.PackageItem(item, _productRepository.Table.FirstOrDefault(product => product.Id == item.ProductId)))
                .Where(item => item.Product?.IsShipEnabled == true)
                .ToList(),
            ShippingAddress = await _addressService.GetAddressByIdAsync(shippingAddressId),
            CountryFrom = await _countryService.GetCountryByIdAsync(origin?.CountryId ?? 0),
            ZipPostalCodeFrom = origin?.ZipPostalCode,
            StoreId = store.Id
        };

        var responses = new List<(string SystemName, GetShippingOptionResponse Response)>();
        foreach (var systemName in _shippingSettings.ActiveShippingRateComputationMethodSystemNames)
        {
            var method = await _shippingPluginManager.LoadPluginBySystemNameAsync(systemName);
            if (method != null)
                responses.Add((systemName, await method.GetShippingOptionsAsync(request)));
        }

        return View(responses);
    }
}
