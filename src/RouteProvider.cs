/*
 * Maps one MVC route, named and pathed by shared constants, that sends matching requests to the
 * StoreConnector action of the ShipStationConnector controller.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Routing;
using MelveVo.Plugin.Shipping.ShipStation.Constants;
using Nop.Web.Framework.Mvc.Routing;

namespace MelveVo.Plugin.Shipping.ShipStation;

public class RouteProvider : IRouteProvider
{
    public void RegisterRoutes(IEndpointRouteBuilder endpointRouteBuilder)
    {
        // The anonymous object gives the route its default controller and action values.
        endpointRouteBuilder.MapControllerRoute(ShipStationConst.PUBLIC_STORE_ROUTE,
            ShipStationConst.ROUTE_PATH,
            new { controller = "ShipStationConnector", action = "StoreConnector" });
    }

    public int Priority => 0;
}
