// ShipStationApi: a small working replacement of the ShipStation REST API (v1 and v2 paths the plugin calls).
ShipStationApi.ShipStationApiApp.Create(args).Run();
