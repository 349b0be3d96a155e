// Stand-in for nopCommerce's Nop.Core.Domain.Catalog entities and enums the plugin reads.
namespace Nop.Core.Domain.Catalog;

/// <summary>
/// Only text-entry types are named here. nopCommerce also defines list, checkbox, upload and square
/// types, such as DropdownList = 1.
/// </summary>
public enum AttributeControlType
{
    TextBox = 4,
    MultilineTextbox = 10,
    Datepicker = 20
}

public class Product : BaseEntity
{
    public string Name { get; set; }
    public string Sku { get; set; }
    public string ManufacturerPartNumber { get; set; }
    public string Gtin { get; set; }
    public bool IsShipEnabled { get; set; }
    public bool IsDownload { get; set; }
    public int WarehouseId { get; set; }
    public bool UseMultipleWarehouses { get; set; }
    public decimal Weight { get; set; }
    public decimal Length { get; set; }
    public decimal Width { get; set; }
    public decimal Height { get; set; }
}

public class ProductAttributeCombination : BaseEntity
{
    public int ProductId { get; set; }
    public string AttributesXml { get; set; }
    public string Sku { get; set; }
    public string ManufacturerPartNumber { get; set; }
    public string Gtin { get; set; }
}

public class ProductAttribute : BaseEntity
{
    public string Name { get; set; }
}

public class ProductAttributeValue : BaseEntity
{
    public int ProductAttributeMappingId { get; set; }
    public string Name { get; set; }
}

public class ProductPicture : BaseEntity
{
    public int ProductId { get; set; }
    public int PictureId { get; set; }
}
