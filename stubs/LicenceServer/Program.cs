// Licence server stand-in: entry point (see LicenceServerApp).
LicenceServer.LicenceServerApp.Create(args).Run();
