using System;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Xml;
using MelveVo.Plugin.Shipping.ShipStation.Domain;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Shipping;
using Nop.Services.Common;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Media;
using Nop.Services.Orders;
using Nop.Services.Shipping;
using Nop.Services.Shipping.Date;
namespace MelveVo.Plugin.Shipping.ShipStation.Services;

public partial class ShipStationOrderExportService : IShipStationOrderExportService
{
	private static async Task WriteOrderItemAsync(XmlWriter writer, ShipStationOrderItemData item, string weightUnits)
	{
		await writer.WriteStartElementAsync(null, global::_0.b("\ub03b\u0001\udb8dð\uea2f£䚬\u0003慱", 61446), null);
		if (item.LineItemId > 0)
		{
			await ac(writer, global::_0.b("\ue35f㓦戉", 60906), item.LineItemId.ToString(CultureInfo.InvariantCulture));
		}
		await ac(writer, global::_0.b("\uf34aྥ慝䒟果\u0e01戉払䎟", 63266), item.Sku);
		await ac(writer, global::_0.b("\u0da0\u261b\u3602\uab52㩬\u0013捇", 60002), item.Name);
		await WriteElementIfNotEmptyAsync(writer, global::_0.b("\u0da0\u261b\u3602\uab52㩬\uff2d捚", 61690), item.ImageUrl);
		if (item.Weight > decimal.Zero)
		{
			await ac(writer, global::_0.b("\ue34a㒥抺䒟狉਌扤", 63402), item.Weight.ToString(CultureInfo.InvariantCulture));
			await ac(writer, global::_0.b("\u0da0\u261b\u3602\uab52㩬\uff29灌扉晎扯", 62854), weightUnits);
		}
		await ac(writer, global::_0.b("\ue34a㒥抺䒟灈㰣捇", 60749), item.Quantity.ToString(CultureInfo.InvariantCulture));
		await ac(writer, global::_0.b("\u0da0\u261b\u3602\uab52㩬\uff36捈㛢", 62061), item.UnitPrice.ToString(CultureInfo.InvariantCulture));
		await WriteElementIfNotEmptyAsync(writer, global::_0.b("\u0da0\u261b\u3602\uab52㩬\uff31晘扉晎", 61076), item.Upc);
		await WriteElementIfNotEmptyAsync(writer, global::_0.b("\u0da0\u261b\u3602\uab52㩬\uff27余扩䔢灇㸣", 65406), item.Location);
		if (item.Options.Any())
		{
			await writer.WriteStartElementAsync(null, global::_0.b("\ue392㒥扥䒟煬㰣捇", 58230), null);
			foreach (ShipStationOrderItemOption option in item.Options)
			{
				await writer.WriteStartElementAsync(null, global::_0.b("\ue35f㓥戉払䎟", 65054), null);
				await ac(writer, global::_0.b("\u0da0\u261b\u3602\uab52㩬\u0013捇", 60002), option.Name);
				await ac(writer, global::_0.b("", 60832), option.Value);
				await writer.WriteEndElementAsync();
			}
			await writer.WriteEndElementAsync();
		}
		if (item.Adjustment)
		{
			await ac(writer, global::_0.b("\u203a\u2e13搬䊜猞䴀憶桢硤没\u08d0敩⠫搭╯昱", 59370), global::_0.b("", 62156));
		}
		await writer.WriteEndElementAsync();
	}

	private static async Task WriteElementIfNotEmptyAsync(XmlWriter writer, string name, string value)
	{
		if (!string.IsNullOrEmpty(value))
		{
			await ac(writer, name, value);
		}
	}
}
