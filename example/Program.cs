// What the web host does with the library, as one console program: it registers the stand-in
// logger, a caller source that reads the signed-in user from the settings Example:UserName and
// Example:IsAdmin, and AddCarSavedReports from the host's own configuration; starts the host, so
// that a missing setting is logged; then carries out one command and prints the answer as JSON.
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using TELTATRO.Common.Logging;
using TELTATRO.CreateAReport.Data;

var builder = Host.CreateApplicationBuilder();
builder.Logging.ClearProviders();
builder.Services.AddSingleton<IErrorLogger, StandardErrorLogger>();
builder.Services.AddSingleton<ICarReportCallerSource, SettingsCaller>();
builder.Services.AddCarSavedReports(builder.Configuration);
using var host = builder.Build();
await host.StartAsync();

using var scope = host.Services.CreateScope();
var reports = scope.ServiceProvider.GetRequiredService<ICarSavedReports>();
object? answer = args switch
{
    ["list"] => await reports.List(default),
    ["run", var id] => await reports.Run(int.Parse(id), default),
    ["delete", var id] => await reports.Delete(int.Parse(id), default),
    ["save", var name, var layoutFile, .. var rest] => await Save(name, layoutFile, rest),
    _ => null,
};
await host.StopAsync();
if (answer is null)
{
    Console.Error.WriteLine("usage: list | run ID | delete ID | save NAME LAYOUT-FILE [QUERY] [--company]");
    return 2;
}
Console.WriteLine(JsonSerializer.Serialize(answer, new JsonSerializerOptions
{
    WriteIndented = true,
    Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    Converters = { new JsonStringEnumConverter() },
}));
return 0;

async Task<CarSavedReport> Save(string name, string layoutFile, string[] rest)
{
    var caller = await scope.ServiceProvider.GetRequiredService<ICarReportCallerSource>().Current()
        ?? throw new InvalidOperationException("save stores the report as the signed-in user: set Example:UserName.");
    var repository = new CarSavedReportRepository(builder.Configuration[CarSavedReportsRegistration.WriteConnectionKey]!);
    return await repository.Add(new CarSavedReport
    {
        UserName = caller.UserName,
        Name = name,
        CARReportDataJson = await File.ReadAllTextAsync(layoutFile),
        QuerySql = rest.FirstOrDefault(arg => arg != "--company"),
        IsCompanyWide = rest.Contains("--company"),
    }, default);
}

sealed class SettingsCaller(IConfiguration configuration) : ICarReportCallerSource
{
    public Task<CarReportCaller?> Current() => Task.FromResult(
        string.IsNullOrEmpty(configuration["Example:UserName"])
            ? null
            : new CarReportCaller(configuration["Example:UserName"]!, configuration.GetValue<bool>("Example:IsAdmin")));
}
