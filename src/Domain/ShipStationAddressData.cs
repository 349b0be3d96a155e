/*
 * Plain holder of address and contact strings with no logic; every property is settable and stays
 * null until assigned.
 */
namespace MelveVo.Plugin.Shipping.ShipStation.Domain
{
    public class ShipStationAddressData
    {
        public string Name { get; set; }

        public string Company { get; set; }

        public string Phone { get; set; }

        public string Email { get; set; }

        public string Address1 { get; set; }

        public string Address2 { get; set; }

        public string City { get; set; }

        public string State { get; set; }

        public string PostalCode { get; set; }

        public string Country { get; set; }
    }
}
