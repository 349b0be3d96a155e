/*
 * Describes a carrier's shipping service and also acts as its own equality comparer, so that any
 * instance can be passed where an IEqualityComparer<CarrierService> is needed. Equality and
 * hashing look only at Code.
 */
using System.Collections.Generic;

namespace MelveVo.Plugin.Shipping.ShipStation.Domain
{
    public class CarrierService : IEqualityComparer<CarrierService>
    {
        public string CarrierCode { get; set; }

        public string CarrierName { get; set; }

        public string Code { get; set; }

        public string Name { get; set; }

        public bool Domestic { get; set; }

        public bool International { get; set; }

        /// <summary>
        /// Two nulls are equal, and a null first is never equal to anything. Otherwise Code is
        /// compared ordinally and case-sensitively, and a null second gives false.
        /// </summary>
        public bool Equals(CarrierService first, CarrierService second)
        {
            if (first == null && second == null) { return true; }
            if (first == null) { return false; }

            return first.Code.Equals(second?.Code);
        }

        /// <summary>
        /// Hashes only Code, consistent with Equals. A null package or a null Code hashes to 0.
        /// </summary>
        public int GetHashCode(CarrierService obj)
        {
            return obj?.Code?.GetHashCode() ?? 0;
        }
    }
}
