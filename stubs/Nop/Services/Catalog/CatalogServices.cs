// Stand-in for nopCommerce's Nop.Services.Catalog (products, attribute XML parser/formatter) and
// Nop.Services.Media (picture URLs). The stand-in has no attribute mapping entity: the ID of a <ProductAttribute> in the
// attribute XML is the ProductAttribute's Id, which ProductAttributeValue.ProductAttributeMappingId also holds.
using System.Net;
using System.Xml.Linq;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Media;
using Nop.Core.Domain.Stores;
using Nop.Data;

namespace Nop.Services.Catalog
{
    public interface IProductService
    {
        Task<Product> GetProductByIdAsync(int productId);
    }

    public class ProductService : IProductService
    {
        private readonly IRepository<Product> _productRepository;

        public ProductService(IRepository<Product> productRepository)
        {
            _productRepository = productRepository;
        }

        public virtual Task<Product> GetProductByIdAsync(int productId) => _productRepository.GetByIdAsync(productId);
    }

    public interface IProductAttributeParser
    {
        Task<ProductAttributeCombination> FindProductAttributeCombinationAsync(Product product, string attributesXml);
    }

    public class ProductAttributeParser : IProductAttributeParser
    {
        private readonly IRepository<ProductAttributeCombination> _combinationRepository;

        public ProductAttributeParser(IRepository<ProductAttributeCombination> combinationRepository)
        {
            _combinationRepository = combinationRepository;
        }

        /// <summary>
        /// (attribute id, values) pairs of &lt;Attributes&gt;&lt;ProductAttribute ID=".."&gt;&lt;ProductAttributeValue&gt;&lt;Value&gt;..
        /// </summary>
        internal static IList<(int Id, IList<string> Values)> ParseAttributes(string attributesXml, string elementName = "ProductAttribute", string valueElementName = "ProductAttributeValue")
        {
            var result = new List<(int, IList<string>)>();
            if (string.IsNullOrWhiteSpace(attributesXml))
                return result;

            try
            {
                foreach (var element in XElement.Parse(attributesXml).Elements(elementName))
                {
                    if (!int.TryParse((string)element.Attribute("ID"), out var id))
                        continue;

                    result.Add((id, element.Elements(valueElementName).Select(v => ((string)v.Element("Value") ?? string.Empty).Trim()).ToList()));
                }
            }
            catch (System.Xml.XmlException)
            {
                // not attribute XML: nothing to parse
            }

            return result;
        }

        private static string Signature(string attributesXml) =>
            string.Join("|", ParseAttributes(attributesXml).OrderBy(a => a.Id).Select(a => $"{a.Id}:{string.Join(",", a.Values.OrderBy(v => v, StringComparer.Ordinal))}"));

        public virtual Task<ProductAttributeCombination> FindProductAttributeCombinationAsync(Product product, string attributesXml)
        {
            if (product == null || string.IsNullOrEmpty(attributesXml))
                return Task.FromResult<ProductAttributeCombination>(null);

            // Every attribute counts and values must match exactly after trimming; nop by default
            // skips attributes that cannot form combinations, such as text boxes.
            var signature = Signature(attributesXml);
            return Task.FromResult(_combinationRepository.Table.Where(c => c.ProductId == product.Id).ToList()
                .FirstOrDefault(c => Signature(c.AttributesXml) == signature));
        }
    }

    public interface IProductAttributeFormatter
    {
        Task<string> FormatAttributesAsync(Product product, string attributesXml, Customer customer, Store store, string separator = "<br />", bool htmlEncode = true,
            bool renderPrices = true, bool renderProductAttributes = true, bool renderGiftCardAttributes = true, bool allowHyperlinks = true);
    }

    public class ProductAttributeFormatter : IProductAttributeFormatter
    {
        private readonly IRepository<ProductAttribute> _productAttributeRepository;
        private readonly IRepository<ProductAttributeValue> _productAttributeValueRepository;

        public ProductAttributeFormatter(IRepository<ProductAttribute> productAttributeRepository, IRepository<ProductAttributeValue> productAttributeValueRepository)
        {
            _productAttributeRepository = productAttributeRepository;
            _productAttributeValueRepository = productAttributeValueRepository;
        }

        // "Name: value" per value: a value id names a ProductAttributeValue of that attribute, any other text is shown as entered
        public virtual Task<string> FormatAttributesAsync(Product product, string attributesXml, Customer customer, Store store, string separator = "<br />", bool htmlEncode = true,
            bool renderPrices = true, bool renderProductAttributes = true, bool renderGiftCardAttributes = true, bool allowHyperlinks = true)
        {
            // customer, store, renderPrices, renderGiftCardAttributes and allowHyperlinks are
            // ignored, so no price adjustments, gift card lines or links appear as nop's formatter
            // can add.
            var lines = new List<string>();
            if (renderProductAttributes)
            {
                foreach (var (id, texts) in ProductAttributeParser.ParseAttributes(attributesXml))
                {
                    var attributeName = _productAttributeRepository.Table.FirstOrDefault(a => a.Id == id)?.Name ?? string.Empty;
                    foreach (var text in texts)
                    {
                        var value = int.TryParse(text, out var valueId)
                            ? _productAttributeValueRepository.Table.FirstOrDefault(v => v.Id == valueId && v.ProductAttributeMappingId == id)
                            : null;
                        var line = $"{attributeName}: {value?.Name ?? text}";
                        lines.Add(htmlEncode ? WebUtility.HtmlEncode(line) : line);
                    }
                }
            }

            return Task.FromResult(string.Join(separator, lines));
        }
    }
}

namespace Nop.Services.Media
{
    public interface IPictureService
    {
        Task<(string Url, Picture Picture)> GetPictureUrlAsync(Picture picture, int targetSize = 0, bool showDefaultPicture = true, string storeLocation = null);

        Task<Picture> GetProductPictureAsync(Product product, string attributesXml);
    }

    public class PictureService : IPictureService
    {
        private readonly IRepository<Picture> _pictureRepository;
        private readonly IRepository<ProductPicture> _productPictureRepository;
        private readonly IWebHelper _webHelper;

        public PictureService(IRepository<Picture> pictureRepository, IRepository<ProductPicture> productPictureRepository, IWebHelper webHelper)
        {
            _pictureRepository = pictureRepository;
            _productPictureRepository = productPictureRepository;
            _webHelper = webHelper;
        }

        // {store}images/thumbs/{id:0000000}[_{seo name}][_{size}].{extension}; the default image when there is no picture
        public virtual Task<(string Url, Picture Picture)> GetPictureUrlAsync(Picture picture, int targetSize = 0, bool showDefaultPicture = true, string storeLocation = null)
        {
            var location = storeLocation ?? _webHelper.GetStoreLocation();
            // With no picture, targetSize is ignored; nop gives a sized default thumbnail when
            // targetSize is set.
            if (picture == null)
                return Task.FromResult((showDefaultPicture ? $"{location}images/default-image.png" : string.Empty, picture));

            var extension = (picture.MimeType ?? string.Empty).ToLowerInvariant() switch
            {
                "image/png" => "png",
                "image/gif" => "gif",
                "image/webp" => "webp",
                _ => "jpeg"
            };
            var name = picture.Id.ToString("0000000")
                + (string.IsNullOrEmpty(picture.SeoFilename) ? string.Empty : "_" + picture.SeoFilename)
                + (targetSize > 0 ? "_" + targetSize : string.Empty);

            // Only the address is built; nop also writes the thumbnail file if it is missing.
            return Task.FromResult(($"{location}images/thumbs/{name}.{extension}", picture));
        }

        // the product's first picture
        public virtual async Task<Picture> GetProductPictureAsync(Product product, string attributesXml)
        {
            // attributesXml is ignored and Id sets the order; nop first tries the combination's or
            // attribute value's picture and orders by display order.
            var productPicture = _productPictureRepository.Table.Where(p => p.ProductId == product.Id).OrderBy(p => p.Id).FirstOrDefault();
            return productPicture == null ? null : await _pictureRepository.GetByIdAsync(productPicture.PictureId);
        }
    }
}
