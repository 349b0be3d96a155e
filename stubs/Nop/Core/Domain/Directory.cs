// Stand-in for nopCommerce's Nop.Core.Domain.Directory entities and settings the plugin reads.
using Nop.Core.Configuration;

namespace Nop.Core.Domain.Directory;

public class Country : BaseEntity
{
    public string Name { get; set; }
    public string TwoLetterIsoCode { get; set; }
}

public class StateProvince : BaseEntity
{
    public int CountryId { get; set; }
    public string Name { get; set; }
    public string Abbreviation { get; set; }
}

public class Currency : BaseEntity
{
    public string Name { get; set; }
    public string CurrencyCode { get; set; }
    public decimal Rate { get; set; }
}

public class MeasureWeight : BaseEntity
{
    public string Name { get; set; }
    public string SystemKeyword { get; set; }
    public decimal Ratio { get; set; }
}

public class MeasureDimension : BaseEntity
{
    public string Name { get; set; }
    public string SystemKeyword { get; set; }
    public decimal Ratio { get; set; }
}

public class MeasureSettings : ISettings
{
    public int BaseDimensionId { get; set; }
    public int BaseWeightId { get; set; }
}

public class CurrencySettings : ISettings
{
    public int PrimaryStoreCurrencyId { get; set; }
}
