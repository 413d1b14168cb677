// The host example: starts the plugin the way nopCommerce does (see KlaviyoHost)
KlaviyoHost.Configure(KlaviyoHost.CreateBuilder(args)).Run();
