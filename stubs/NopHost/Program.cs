// NopHost stand-in host: entry point (see NopHostApp); listens on 127.0.0.1:5080 unless configured otherwise.
NopHost.NopHostApp.Create(args).Run();
