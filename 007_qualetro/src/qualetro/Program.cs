/*
 * Starts the mail server and its web interface in one process. Serilog is set up from
 * appsettings.json first so that later startup steps can log. The database is then created,
 * updated and adjusted through DbManager before the dependency container is built. Most components
 * are registered as singletons, and MailServerCore runs as a hosted service beside the Razor Pages
 * site. The HTTP middleware pipeline is ordered so that session and cookie authentication are in
 * place before authorization and page endpoints run.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using qualetro.abuseipdb;
using qualetro.aifilters;
using qualetro.models;
using qualetro.services;
using qualetro.net;
using qualetro.data;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Primitives;
using qualetro.dkim;
using Serilog;
using qualetro.Logging;

namespace qualetro
{
    public class Program
    {
        /// <summary>
        /// Order matters here: logging comes first, then SQLite initialisation, then configuration
        /// overrides, then database preparation, and only then service registration and the web
        /// pipeline, because each step relies on the one before it.
        /// </summary>
        public static async Task Main(string[] args)
        {
            // show Serilog internal errors
            Serilog.Debugging.SelfLog.Enable(msg => Console.Error.WriteLine("SERILOG SELFLOG: " + msg));
            // Build minimal configuration for Serilog
            var configuration = new ConfigurationBuilder()
                .SetBasePath(AppContext.BaseDirectory)
                .AddJsonFile("appsettings.json")
                .Build();

            // Configure Serilog safely before building host
            Log.Logger = new LoggerConfiguration()
                .ReadFrom.Configuration(configuration)
                .CreateLogger();

            // Loads the native SQLite provider. This must run before any SQLite connection opens,
            // including the ones DbManager uses below and the shared connection registered later.
            SQLitePCL.Batteries.Init();

            // Settings and web files come from the program's own folder, as Serilog's do above;
            // relative data and log paths stay relative to the folder it is started from.
            var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ContentRootPath = AppContext.BaseDirectory });
            // Lets static web assets from referenced projects and packages be served, in addition
            // to the files in this project's web root.
            builder.WebHost.UseStaticWebAssets();

            // Check for TLS certificate in Environment Variables (Docker override)
            var envCertPath = Environment.GetEnvironmentVariable("CERT_PATH");
            // These variables are read only from the process environment, not from
            // appsettings.json.
            var envKeyPath = Environment.GetEnvironmentVariable("CERT_KEY_PATH");
            var envCertPassword = Environment.GetEnvironmentVariable("CERT_PASSWORD");

            // Both the certificate path and the key path must be set for the override to apply. If
            // only one is present, Kestrel keeps whatever certificate appsettings.json defines.
            if (!string.IsNullOrEmpty(envCertPath) && !string.IsNullOrEmpty(envKeyPath))
            {
                Log.Logger.Information("Using TLS certificate from environment variables.");
                
                // Writing into builder.Configuration replaces the matching appsettings keys at the
                // points where Kestrel reads its default HTTPS certificate.
                builder.Configuration["Kestrel:Certificates:Default:Path"] = envCertPath;
                builder.Configuration["Kestrel:Certificates:Default:KeyPath"] = envKeyPath;
                
                // The password is optional and is only set when the variable has a value, which
                // suits an unencrypted key file.
                if (!string.IsNullOrEmpty(envCertPassword))
                {
                    builder.Configuration["Kestrel:Certificates:Default:Password"] = envCertPassword;
                }
            }
            

            // Auto create / update database
            var loggerFactory = new LoggerFactory().AddSerilog(Log.Logger, false);

            // DbManager receives builder.Configuration, so it sees the same settings as the host,
            // including the overrides above. Each step is awaited in sequence, and an exception
            // here ends Main before the web server or mail server starts.
            var dbManager = new DbManager(loggerFactory.CreateLogger<DbManager>(), builder.Configuration);
            await dbManager.CreateOrUpdateDatabaseAsync();
            await dbManager.InsertDefaultsAsync();
            await dbManager.AdjustDatabasesAsync();
            await dbManager.VacuumDatabaseAsync();
            await dbManager.AdjustAdminAccountAsync();

            // Add service dependencies ----------------

            builder.Services.AddRazorPages(options => 
            { 
                // Every page under /auth and /user requires a signed-in user. Anonymous requests
                // are sent to the cookie LoginPath configured below.
                options.Conventions.AuthorizeFolder("/auth");
                options.Conventions.AuthorizeFolder("/user");
            });

            builder.Services.AddSession();
            builder.Services.AddHttpContextAccessor();
            builder.Services.AddSingleton<QualetroApiInterface>();
            builder.Services.AddWindowsService(options => { options.ServiceName = "qualetro"; });
            // A single MailServerCore instance is registered so other services can inject it. The
            // next line resolves that same instance for the hosted service rather than
            // constructing a second one.
            builder.Services.AddSingleton<MailServerCore>(); // host Core Mail Server
            builder.Services.AddHostedService(provider => provider.GetRequiredService<MailServerCore>());

            // The scheme name "Cookies" is also the default scheme. Because expiration is sliding,
            // the 30-day window restarts as an active user makes requests, so a session only
            // lapses after 30 days without use.
            builder.Services.AddAuthentication("Cookies")
            .AddCookie(options =>
                {
                    options.LoginPath = "/Index";
                    options.AccessDeniedPath = "/Index";
                    options.ExpireTimeSpan = TimeSpan.FromDays(30);
                    options.SlidingExpiration = true;
                });

            // --------------

            builder.Services.AddSingleton<Microsoft.Data.Sqlite.SqliteConnection>(_ => { var conn = new SharedSqliteConnection(builder.Configuration.GetConnectionString("DbConn") ?? "Data Source=data/qualetro.dat"); conn.Open(); return conn; });
            builder.Services.AddSingleton<IServices, Services>();
            builder.Services.AddSingleton<IBindings, Bindings>();
            builder.Services.AddSingleton<IDeliveryService, DeliveryService>();


            builder.Services.AddSingleton<IHelpers, Helpers>();

            builder.Services.AddSingleton<ConnectionList>();
            builder.Services.AddSingleton<IProtocolProcessorFactory, ProtocolProcessorFactory>();

            builder.Services.AddSingleton<IMailHandler, MailHandler>();
            builder.Services.AddSingleton<IDeliveryServer, DeliveryServer>();
            builder.Services.AddSingleton<IDeliveryConnections, DeliveryConnections>();
            builder.Services.AddSingleton<ILocalDeliveryHandler, LocalDeliveryHandler>();
            builder.Services.AddSingleton<IAddressFilters, AddressFilters>();

            builder.Services.AddSingleton<ISpamAssassinSettings, SpamAssassinSettings>();
            builder.Services.AddSingleton<ISpamAssassin, SpamAssassin>();
            builder.Services.AddSingleton<IDnsResolver, DnsResolver>();
            builder.Services.AddSingleton<IDomainKeys, DomainKeys>();

            builder.Services.AddSingleton<IAutoLockoutSettings, AutoLockoutSettings>();

            builder.Services.AddSingleton<IAutoLockout, AutoLockout>();
            builder.Services.AddSingleton<ICertificate, Certificate>();

            builder.Services.AddSingleton<IBouncer, Bouncer>();
            builder.Services.AddSingleton<ISequenceParser, SequenceParser>();

            builder.Services.AddSingleton<IImapUtils, ImapUtils>();

            // Adding AbuseIPDB
            builder.Services.AddSingleton<IAbuseIPDBHandler, AbuseIPDBHandler>(); // Register AbuseIPDB Service

            // Adding OpenAI & Gemini
            builder.Services.AddSingleton<OpenAISettings>();
            builder.Services.AddSingleton<GeminiSettings>();
            builder.Services.AddSingleton<OpenAIProcessor>();
            builder.Services.AddSingleton<IOpenAISettings>(sp => sp.GetRequiredService<OpenAISettings>());
            builder.Services.AddSingleton<qualetro.openai.IOpenAIProcessor>(sp => sp.GetRequiredService<OpenAIProcessor>());
            builder.Services.AddSingleton<IpV4GeminiProcessor>();

            builder.Services.AddSingleton<IAuthentication, Authentication>();
            builder.Services.AddSingleton<ILoginOptions, LoginOptions>();
            builder.Services.AddSingleton<ITFAOptions, TFAOptions>();
            builder.Services.AddSingleton<IOptions, Options>();

            builder.Services.AddSingleton<IAbuseIPDbSettings, AbuseIPDbSettings>();
            builder.Services.AddSingleton<IAccountList, DbAccountList>();

            builder.Services.AddSingleton<ISmartServer, SmartServer>();

            builder.Services.AddSingleton<IServerInfo, ServerInfo>();
            builder.Services.AddSingleton<IServerStats, ServerStats>();
            builder.Services.AddSingleton<IMailbagsData, MailbagsData>();
            builder.Services.AddSingleton<IConnectionStats, ConnectionStats>();
            builder.Services.AddSingleton<IDeliveryStats, DeliveryStats>();
            builder.Services.AddSingleton<IAccountOptionsHandler, AccountOptionsHandler>();

            builder.Services.AddSingleton<ILoginsLogHandler, LoginsLogHandler>();

            builder.Services.AddSingleton<Tracker>(); // to see and filter incoming connections by IP address to avoid DOS or filter scan

            // Transient registrations create a new instance on every resolution, so none of these
            // share state with each other through the container.
            builder.Services.AddTransient<ConnectionsProcessor>();
            builder.Services.AddTransient<PopProtocolProcessor>();
            builder.Services.AddTransient<SmtpProtocolProcessor>();
            builder.Services.AddTransient<ImapProtocolProcessor>();

            builder.Services.AddTransient<Server>();
            builder.Services.AddTransient<DeliveryHandler>();
            builder.Services.AddTransient<IDKIMSigner, DKIMSigner>();
            builder.Services.AddTransient<qualetro.spf.ISpfHandler, qualetro.spf.SpfHandler>();
            builder.Services.AddTransient<qualetro.dmarc.IDMARCProcessor, qualetro.dmarc.DMARCProcessor>();

            builder.Services.AddTransient<SmtpClient>();

            builder.Services.AddTransient<IWebMailHandler, WebMailHandler>();
            
            builder.Services.AddSignalR();
            builder.Services.AddHttpClient();
            
            // Add Serilog logging
            builder.Logging.ClearProviders();
            // The default providers are cleared first so that framework log messages go only
            // through Serilog, not also to the built-in console and debug outputs.
            builder.Logging.Services.AddSerilog();
            
            // Build web application host
            var app = builder.Build();
           
            // The hub context can only be resolved from app.Services, so the live log broadcaster
            // has to be initialised after Build and not during registration.
            app.MapHub<MessageHub>("/messageHub");
            // Initialize LiveLogSink with the MessageHub context
            LiveLogBroadcaster.Initialize(app.Services.GetRequiredService<IHubContext<MessageHub>>()); // Serilog memory logging

            // Configure middleware with security considerations
            if (!app.Environment.IsDevelopment())
            {
                // Outside Development, unhandled exceptions re-execute the /Error page and
                // responses carry the HSTS header. In Development neither is added.
                app.UseExceptionHandler("/Error");
                app.UseHsts();
            }
            
            // HTTPS redirection depends on the configuration setting
            bool redirectToHttps = builder.Configuration.GetValue<bool?>("RedirectToHttps") ?? true;
            // If the RedirectToHttps setting is missing it defaults to true, so only an explicit
            // false turns the redirect off.
            if (redirectToHttps)
            {
                app.UseHttpsRedirection();
            }
            
            // Static files are served before routing and authentication run, so those files are
            // available without signing in.
            app.UseStaticFiles();
            app.UseRouting();
            // Session sits after routing and before authentication, so pages can use session state
            // whatever their authentication outcome.
            app.UseSession();
            
            // Authentication and authorization are important for security:
            app.UseAuthentication();
            // Authorization must come after authentication, because it checks the user that the
            // cookie handler has just restored from the request.
            app.UseAuthorization();

            // Razor Pages endpoints are mapped last and pick up the folder authorization
            // conventions registered earlier.
            app.MapRazorPages();
            // Run blocks until shutdown, whether started from a console or as the Windows service
            // named qualetro.
            app.Run();
        }
    }
}
