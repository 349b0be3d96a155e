/*
 * Carries the settings of the ShipStation shipping plugin to and from the nopCommerce admin
 * configuration view. Most settings are a value property followed by a bool with the same name
 * plus _OverrideForStore. ActiveStoreScopeConfiguration sits alongside them, as in nopCommerce's
 * multi-store settings pages. Multi-choice settings come in pairs: an Available list of
 * SelectListItem options for the view, and a property that receives the chosen values on
 * post-back. Single-choice integer settings get SelectList properties for their drop-downs. The
 * constructor only prepares empty option and selection lists and assigns no setting values, so
 * every scalar starts at its type default (false, 0 or null).
 */
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Web.Framework.Models;
using Nop.Web.Framework.Mvc.ModelBinding;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace MelveVo.Plugin.Shipping.ShipStation.Models
{
    /// <summary>
    /// As a record, two instances compare equal when all property values match, but the list and
    /// SelectList properties compare by reference, so two models with equal contents in separate
    /// lists are not equal. Every property has a public setter, so instances stay mutable for model
    /// binding.
    /// </summary>
    public record ConfigureModel : BaseNopModel
    {
        /// <summary>
        /// The lists start empty rather than null, so a view can enumerate them before any option
        /// is added. The Checked* string arrays and the SelectList properties are not created here;
        /// they stay null until assigned or bound.
        /// </summary>
        public ConfigureModel()
        {
            // The four carrier option lists are filled only by whoever builds the model; an empty
            // list simply renders no choices.
            AvailableDomesticCarrierServices = new List<SelectListItem>();
            AvailableInternationalCarrierServices = new List<SelectListItem>();
            AvailableDomesticCarrierPackages = new List<SelectListItem>();
            AvailableInternationalCarrierPackages = new List<SelectListItem>();

            // Order and payment status selections are integer ids, each paired with its own option
            // list, and both start empty so the property is never null before values are added.
            ExportOrderStatusIds = new List<int>();
            AvailableOrderStatuses = new List<SelectListItem>();

            ExportPaymentStatusIds = new List<int>();
            AvailablePaymentStatuses = new List<SelectListItem>();

            // Payment method selections are kept as strings, unlike the integer id lists for
            // statuses, so the values of AvailablePaymentMethods items are what bind back into
            // this list.
            UnpaidExceptionPaymentMethodSystemNames = new List<string>();
            AvailablePaymentMethods = new List<SelectListItem>();

            // One checkout attribute option list is shared by the two checkout attribute id
            // settings further down.
            AvailableCheckoutAttributes = new List<SelectListItem>();
        }

        /// <summary>
        /// A plain int with no display attribute and no override flag; it is not a setting itself
        /// but accompanies the override flags.
        /// </summary>
        public int ActiveStoreScopeConfiguration { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Shipping.ShipStation.Enabled")]
        public bool Enabled { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Shipping.ShipStation.ApiKey")]
        public string ApiKey { get; set; }
        /// <summary>
        /// True marks ApiKey as set for the active store rather than taken from the all-stores
        /// value; the same pattern repeats for every property ending in _OverrideForStore.
        /// </summary>
        public bool ApiKey_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Shipping.ShipStation.ApiSecret")]
        public string ApiSecret { get; set; }
        public bool ApiSecret_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Shipping.ShipStation.ApiKeyV2")]
        public string ApiKeyV2 { get; set; }
        public bool ApiKeyV2_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Shipping.ShipStation.CheckedDomesticCarrierServices")]
        public IList<SelectListItem> AvailableDomesticCarrierServices { get; set; }
        /// <summary>
        /// Receives the values of the checked items. The display-name attribute sits on the
        /// Available list above it, not on this array, and the array has no default, so it is null
        /// until set or bound; the same holds for the three Checked* arrays below.
        /// </summary>
        public string[] CheckedDomesticCarrierServices { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Shipping.ShipStation.CheckedInternationalCarrierServices")]
        public IList<SelectListItem> AvailableInternationalCarrierServices { get; set; }
        public string[] CheckedInternationalCarrierServices { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Shipping.ShipStation.CheckedDomesticCarrierPackages")]
        public IList<SelectListItem> AvailableDomesticCarrierPackages { get; set; }
        public string[] CheckedDomesticCarrierPackages { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Shipping.ShipStation.CheckedInternationalCarrierPackages")]
        public IList<SelectListItem> AvailableInternationalCarrierPackages { get; set; }
        public string[] CheckedInternationalCarrierPackages { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Shipping.ShipStation.PackingType")]
        public SelectList PackingTypeValues { get; set; }
        public bool PackingType_OverrideForStore { get; set; }
        public int PackingType { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Shipping.ShipStation.PackingPackageVolume")]
        public int PackingPackageVolume { get; set; }
        public bool PackingPackageVolume_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Shipping.ShipStation.PassDimensions")]
        public bool PassDimensions { get; set; }
        public bool PassDimensions_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Shipping.ShipStation.UserName")]
        public string UserName { get; set; }
        public bool UserName_OverrideForStore { get; set; }

        /// <summary>
        /// DataType.Password marks the field for password-style input in editor templates; on the
        /// model the value is still a plain string.
        /// </summary>
        [DataType(DataType.Password)]
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Shipping.ShipStation.Password")]
        public string Password { get; set; }
        public bool Password_OverrideForStore { get; set; }

        /// <summary>
        /// WebhookURL, SerialNumber, StoreUrl and showDebugInfo have no _OverrideForStore partner,
        /// as with Enabled, so nothing in this model marks them per store.
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Shipping.ShipStation.WebhookURL")]
        public string WebhookURL { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Shipping.ShipStation.SerialNumber")]
        public string SerialNumber { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Shipping.ShipStation.StoreUrl")]
        public string StoreUrl { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Shipping.ShipStation.showDebugInfo")]
        public bool showDebugInfo { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Shipping.ShipStation.EnableCheckingDeliveryStatus")]
        public bool EnableCheckingDeliveryStatus { get; set; }
        public bool EnableCheckingDeliveryStatus_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Shipping.ShipStation.OverwriteShippingMethod")]
        public bool OverwriteShippingMethod { get; set; }
        public bool OverwriteShippingMethod_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Shipping.ShipStation.NotifyCustomerMode")]
        public int NotifyCustomerMode { get; set; }
        public SelectList NotifyCustomerModeValues { get; set; }
        public bool NotifyCustomerMode_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Shipping.ShipStation.TreatCollectionPointAsDelivered")]
        public bool TreatCollectionPointAsDelivered { get; set; }
        public bool TreatCollectionPointAsDelivered_OverrideForStore { get; set; }

        /// <summary>
        /// DeliveryCheckMaxAgeDays and DeliveryCheckMinAgeDays are independent ints with no
        /// validation attributes here, so any integer binds to either, without reference to the
        /// other.
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Shipping.ShipStation.DeliveryCheckMaxAgeDays")]
        public int DeliveryCheckMaxAgeDays { get; set; }
        public bool DeliveryCheckMaxAgeDays_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Shipping.ShipStation.DeliveryCheckMinAgeDays")]
        public int DeliveryCheckMinAgeDays { get; set; }
        public bool DeliveryCheckMinAgeDays_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Shipping.ShipStation.RatesCacheTime")]
        public int RatesCacheTime { get; set; }
        public bool RatesCacheTime_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Shipping.ShipStation.CarrierNameInDescription")]
        public bool CarrierNameInDescription { get; set; }
        public bool CarrierNameInDescription_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Shipping.ShipStation.ExportOrderStatusIds")]
        public IList<int> ExportOrderStatusIds { get; set; }
        public IList<SelectListItem> AvailableOrderStatuses { get; set; }
        public bool ExportOrderStatusIds_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Shipping.ShipStation.ExportPaymentStatusIds")]
        public IList<int> ExportPaymentStatusIds { get; set; }
        public IList<SelectListItem> AvailablePaymentStatuses { get; set; }
        public bool ExportPaymentStatusIds_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Shipping.ShipStation.UnpaidExceptionPaymentMethodSystemNames")]
        public IList<string> UnpaidExceptionPaymentMethodSystemNames { get; set; }
        public IList<SelectListItem> AvailablePaymentMethods { get; set; }
        public bool UnpaidExceptionPaymentMethodSystemNames_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Shipping.ShipStation.ExcludePickupInStore")]
        public bool ExcludePickupInStore { get; set; }
        public bool ExcludePickupInStore_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Shipping.ShipStation.ExcludeOrdersWithoutShippableItems")]
        public bool ExcludeOrdersWithoutShippableItems { get; set; }
        public bool ExcludeOrdersWithoutShippableItems_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Shipping.ShipStation.ExcludeZeroTotalOrders")]
        public bool ExcludeZeroTotalOrders { get; set; }
        public bool ExcludeZeroTotalOrders_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Shipping.ShipStation.AlwaysExportCancelledOrders")]
        public bool AlwaysExportCancelledOrders { get; set; }
        public bool AlwaysExportCancelledOrders_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Shipping.ShipStation.MapUnpaidByPaymentStatus")]
        public bool MapUnpaidByPaymentStatus { get; set; }
        public bool MapUnpaidByPaymentStatus_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Shipping.ShipStation.MapShippedByShippingStatus")]
        public bool MapShippedByShippingStatus { get; set; }
        public bool MapShippedByShippingStatus_OverrideForStore { get; set; }

        /// <summary>
        /// The four StatusFor* ints all draw their options from the single
        /// ShipStationOrderStatusValues list below, while each keeps its own override flag.
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Shipping.ShipStation.StatusForPending")]
        public int StatusForPending { get; set; }
        public bool StatusForPending_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Shipping.ShipStation.StatusForProcessing")]
        public int StatusForProcessing { get; set; }
        public bool StatusForProcessing_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Shipping.ShipStation.StatusForComplete")]
        public int StatusForComplete { get; set; }
        public bool StatusForComplete_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Shipping.ShipStation.StatusForOther")]
        public int StatusForOther { get; set; }
        public bool StatusForOther_OverrideForStore { get; set; }

        /// <summary>
        /// Shared by all four StatusFor* drop-downs; it carries no value of its own.
        /// </summary>
        public SelectList ShipStationOrderStatusValues { get; set; }

        /// <summary>
        /// A plain string with no display attribute or override flag, so it is not a store-scoped
        /// setting in this model.
        /// </summary>
        public string StatusStringsForShipStation { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Shipping.ShipStation.SkuSource")]
        public int SkuSource { get; set; }
        public SelectList SkuSourceValues { get; set; }
        public bool SkuSource_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Shipping.ShipStation.IncludeItemOptions")]
        public bool IncludeItemOptions { get; set; }
        public bool IncludeItemOptions_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Shipping.ShipStation.AppendAttributesToItemName")]
        public bool AppendAttributesToItemName { get; set; }
        public bool AppendAttributesToItemName_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Shipping.ShipStation.IncludeUpc")]
        public bool IncludeUpc { get; set; }
        public bool IncludeUpc_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Shipping.ShipStation.IncludeWarehouseLocation")]
        public bool IncludeWarehouseLocation { get; set; }
        public bool IncludeWarehouseLocation_OverrideForStore { get; set; }

        /// <summary>
        /// CustomerNotesSource follows the value, list and flag trio; its options come from
        /// CustomerNotesSourceValues.
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Shipping.ShipStation.CustomerNotesSource")]
        public int CustomerNotesSource { get; set; }
        public SelectList CustomerNotesSourceValues { get; set; }
        public bool CustomerNotesSource_OverrideForStore { get; set; }

        /// <summary>
        /// CustomerNotesCheckoutAttributeId has no option list of its own;
        /// AvailableCheckoutAttributes, declared below GiftMessageCheckoutAttributeId, is the
        /// model's only checkout attribute list.
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Shipping.ShipStation.CustomerNotesCheckoutAttributeId")]
        public int CustomerNotesCheckoutAttributeId { get; set; }
        public bool CustomerNotesCheckoutAttributeId_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Shipping.ShipStation.IncludeAdminNotesInInternalNotes")]
        public bool IncludeAdminNotesInInternalNotes { get; set; }
        public bool IncludeAdminNotesInInternalNotes_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Shipping.ShipStation.IncludePaymentInfoInInternalNotes")]
        public bool IncludePaymentInfoInInternalNotes { get; set; }
        public bool IncludePaymentInfoInInternalNotes_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Shipping.ShipStation.GiftMessageCheckoutAttributeId")]
        public int GiftMessageCheckoutAttributeId { get; set; }
        public bool GiftMessageCheckoutAttributeId_OverrideForStore { get; set; }
        /// <summary>
        /// Created empty in the constructor and shared by both checkout attribute id settings.
        /// </summary>
        public IList<SelectListItem> AvailableCheckoutAttributes { get; set; }

        /// <summary>
        /// The three CustomFieldNSource ints each keep their own value and override flag but no
        /// option list of their own.
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Shipping.ShipStation.CustomField1Source")]
        public int CustomField1Source { get; set; }
        public bool CustomField1Source_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Shipping.ShipStation.CustomField2Source")]
        public int CustomField2Source { get; set; }
        public bool CustomField2Source_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Shipping.ShipStation.CustomField3Source")]
        public int CustomField3Source { get; set; }
        public bool CustomField3Source_OverrideForStore { get; set; }

        /// <summary>
        /// One option list shared by CustomField1Source, CustomField2Source and CustomField3Source.
        /// </summary>
        public SelectList CustomFieldSourceValues { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Shipping.ShipStation.IncludeAdjustments")]
        public bool IncludeAdjustments { get; set; }
        public bool IncludeAdjustments_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Shipping.ShipStation.IncludeCheckoutAttributes")]
        public bool IncludeCheckoutAttributes { get; set; }
        public bool IncludeCheckoutAttributes_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Shipping.ShipStation.ExportAmountsInOrderCurrency")]
        public bool ExportAmountsInOrderCurrency { get; set; }
        public bool ExportAmountsInOrderCurrency_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Shipping.ShipStation.RequestedWarehouseSource")]
        public int RequestedWarehouseSource { get; set; }
        public SelectList RequestedWarehouseSourceValues { get; set; }
        public bool RequestedWarehouseSource_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Shipping.ShipStation.RequestedWarehouseName")]
        public string RequestedWarehouseName { get; set; }
        public bool RequestedWarehouseName_OverrideForStore { get; set; }

        /// <summary>
        /// Neither LicenseStatus nor TrialPeriodEnd has a display attribute or override flag.
        /// TrialPeriodEnd is a string, so the model does no date parsing or formatting of it.
        /// </summary>
        public LicenseStatus LicenseStatus { get; set; }
        public string TrialPeriodEnd { get; set; }
    }
}
