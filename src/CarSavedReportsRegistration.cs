/*
 * Wires the saved-reports service into dependency injection, from configuration keys or from an
 * options callback. The internal overloads take a ready store instead of building a repository.
 * All four overloads go through Register, which requires both connection strings. If either is
 * missing, it registers the always-unavailable service and a hosted service that logs each missing
 * setting at startup. Otherwise it builds the store once and registers a scoped service that
 * combines a gate over that store, a runner whose CarQueryRunner uses the read connection string,
 * and the caller source. The write connection string only reaches the store factory.
 */
using TELTATRO.Common.Logging;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace TELTATRO.CreateAReport.Data;

public sealed class CreateAReportDataOptions
{
    /// <summary>
    /// Used when no row limit is configured, when it does not parse, or when it is zero or
    /// negative.
    /// </summary>
    public const int DefaultRowLimit = 5000;
    public string? ReadConnectionString { get; set; }
    public string? WriteConnectionString { get; set; }
    public int RowLimit { get; set; } = DefaultRowLimit;
}

public static class CarSavedReportsRegistration
{
    /// <summary>
    /// Read through the IConfiguration indexer, where a colon separates section from key.
    /// </summary>
    public const string ReadConnectionKey = "ConnectionStrings:CreateAReportRead";
    public const string WriteConnectionKey = "ConnectionStrings:CreateAReportWrite";
    public const string RowLimitKey = "CreateAReport:RowLimit";
    public const int DefaultRowLimit = CreateAReportDataOptions.DefaultRowLimit;

    public static IServiceCollection AddCarSavedReports(
        this IServiceCollection services, IConfiguration configuration)
    {
        return Register(services, FromConfiguration(configuration),
            ReadConnectionKey, WriteConnectionKey,
            write => new CarSavedReportRepository(write));
    }

    public static IServiceCollection AddCarSavedReports(
        this IServiceCollection services, Action<CreateAReportDataOptions> configure)
    {
        var options = new CreateAReportDataOptions();
        configure(options);
        // These names only appear in the missing-setting log messages, so they name the option
        // properties the client sets.
        return Register(services, options, "ReadConnectionString", "WriteConnectionString",
            write => new CarSavedReportRepository(write));
    }

    internal static IServiceCollection AddCarSavedReports(
        this IServiceCollection services, IConfiguration configuration,
        ICarSavedReportStore store)
    {
        // The write string is not used to build the store here, but Register still requires it to
        // be present.
        return Register(services, FromConfiguration(configuration),
            ReadConnectionKey, WriteConnectionKey, _ => store);
    }

    internal static IServiceCollection AddCarSavedReports(
        this IServiceCollection services, Action<CreateAReportDataOptions> configure,
        ICarSavedReportStore store)
    {
        var options = new CreateAReportDataOptions();
        configure(options);
        return Register(services, options, "ReadConnectionString", "WriteConnectionString",
            _ => store);
    }

    private static CreateAReportDataOptions FromConfiguration(IConfiguration configuration)
    {
        return new CreateAReportDataOptions
        {
            ReadConnectionString = configuration[ReadConnectionKey],
            WriteConnectionString = configuration[WriteConnectionKey],
            RowLimit = int.TryParse(configuration[RowLimitKey], out var configured)
                ? configured : DefaultRowLimit,
        };
    }

    private static IServiceCollection Register(
        IServiceCollection services, CreateAReportDataOptions options,
        string readName, string writeName,
        Func<string, ICarSavedReportStore> storeFor)
    {
        var read = options.ReadConnectionString;
        var write = options.WriteConnectionString;

        var missing = new List<string>();
        // Whitespace-only strings count as missing as well as null or empty.
        if (string.IsNullOrWhiteSpace(read))
        {
            missing.Add(readName);
        }
        if (string.IsNullOrWhiteSpace(write))
        {
            missing.Add(writeName);
        }

        if (missing.Count > 0)
        {
            // Without both connection strings the feature reports itself unavailable,
            // and the missing settings are logged when the host starts.
            services.AddScoped<ICarSavedReports>(_ => new CarSavedReportsUnavailable());
            services.AddHostedService(sp => new MissingKeysAtStartup(
                missing, sp.GetRequiredService<IErrorLogger>()));
            return services;
        }

        // For example, a configured -1 becomes 5000, while 200 stays 200.
        var rowLimit = options.RowLimit > 0 ? options.RowLimit : DefaultRowLimit;

        // storeFor runs once at registration, so every scope shares this one store instance.
        var store = storeFor(write!);
        services.AddScoped<ICarSavedReports>(sp =>
        {
            var errorLogger = sp.GetRequiredService<IErrorLogger>();
            var runner = new CarSavedReportRunner(store,
                new CarQueryRunner(read!, errorLogger),
                rowLimit, errorLogger);
            return new CarSavedReportService(new CarSavedReportGate(store), runner,
                sp.GetService<ICarReportCallerSource>() ?? new NobodySignedIn(),
                errorLogger);
        });

        return services;
    }

    // The default binding when the client registered no caller source: nobody is
    // signed in, so every call is treated as asked by nobody signed in.
    private sealed class NobodySignedIn : ICarReportCallerSource
    {
        public Task<CarReportCaller?> Current() => Task.FromResult<CarReportCaller?>(null);
    }

    // A keyless client surfaces the gap when the host starts, not on first visit.
    private sealed class MissingKeysAtStartup : IHostedService
    {
        private readonly IReadOnlyList<string> keys;
        private readonly IErrorLogger errorLogger;

        public MissingKeysAtStartup(IReadOnlyList<string> keys, IErrorLogger errorLogger)
        {
            this.keys = keys;
            this.errorLogger = errorLogger;
        }

        public Task StartAsync(CancellationToken cancellationToken)
        {
            // One log entry per missing key, so with both strings absent two entries are written
            // at startup.
            foreach (var key in keys)
            {
                errorLogger.AddToErrorLog(
                    $"Create-A-Report saved reports are unavailable: the setting {key} is missing.",
                    $"Add {key} to this host's settings (a database login limited as the package README describes).",
                    Guid.NewGuid().ToString("N"));
            }
            return Task.CompletedTask;
        }

        public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
    }
}
