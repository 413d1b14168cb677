// Stand-in for the plugin vendor's licence server. That server cannot be had, so this one refuses every request:
// no serial number is registered and no trial is granted or extended.
LicenseServer.Build(args).Run();

public static class LicenseServer
{
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Logging.ClearProviders();
        var app = builder.Build();
        app.Run(async context =>
        {
            context.Response.StatusCode = StatusCodes.Status403Forbidden;
            await context.Response.WriteAsJsonAsync(new { error = "this licence server grants no serial number and no trial period" });
            Console.WriteLine($"{context.Request.Method} {context.Request.Path} {context.Response.StatusCode}");
        });
        return app;
    }
}
