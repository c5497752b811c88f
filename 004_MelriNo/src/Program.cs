/*
 * Hosts an ASP.NET Core web API and sets it up in two steps. ConfigureServices binds
 * MachineSettings from configuration, gives HTTPS an embedded certificate, and requires an API-key
 * header for authentication. It also sets up Swagger and Hangfire with in-memory storage, then
 * registers hardware services for either development or production. ConfigureApp then builds the
 * request pipeline, which first drops connections from non-loopback addresses. It schedules the
 * recurring machine-status job and awaits MelviTecUtility.InitializeServices before Main calls
 * Run. LoggerWithEventName replaces every ILogger<T>, so log lines carry the current request's
 * trace identifier as their event name.
 */
using System.Diagnostics;
using System.Net;
using System.Text.Json.Serialization;
using HardwareAccess.Domain;
using MelviTec;
using MelriNo.DataTransfer;
using MelriNo.Jobs;
using MelriNo.Services;
using MelriNo.Utility;
using Hangfire;
using Hangfire.MemoryStorage;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.Extensions.Primitives;
using NReco.Logging.File;
using Swashbuckle.AspNetCore.SwaggerGen;
using System.Security.Cryptography.X509Certificates;
using Microsoft.OpenApi.Models;

namespace MelriNo;

class Program
{

	/// <summary>
	/// AddOrUpdate is keyed by this id, so each startup replaces the existing schedule instead of
	/// adding a second one.
	/// </summary>
	public const string MachineStatusJobId = "MachineStatus";
	/// <summary>
	/// AddCors and UseCors must use the same name, or the policy is not found when the pipeline is
	/// built.
	/// </summary>
	const string CorsPolicyName = "AllowAll";

	public static void StartScanServer()
	{
		// Uses the directory of the running executable, not the process's current working
		// directory, so the launch works whatever folder the host was started from.
		var workDir = Path.GetDirectoryName(Process.GetCurrentProcess().MainModule!.FileName);
		var exe = $"{workDir}\\ScannerClient\\TwainScanServer.exe";
		// Starts the scan server only when no process with that name runs and the file exists, so
		// repeated calls do not start a second instance.
		if (Process.GetProcessesByName("TwainScanServer").Count() <= 0 && File.Exists(exe))
		{
			var pInfo = new ProcessStartInfo
			{
				FileName = exe,
			};
			Process.Start(pInfo);
		}
	}

	private static async Task Main(string[] args)
	{

		var builder = WebApplication.CreateBuilder(args);
		ConfigureServices(builder);

		var app = builder.Build();
		// Awaited before Run, so service initialization finishes before the server starts
		// accepting requests.
		await ConfigureApp(app);
		app.Run();
	}


	private static void ConfigureServices(WebApplicationBuilder builder)
	{
		var machineConfiguration = new MachineSettings();
		builder.Configuration.GetSection("MachineSettings").Bind(machineConfiguration);
		// Set after Bind, so the hosting environment overrides any IsDevelopment value in the
		// configuration section.
		machineConfiguration.IsDevelopment = builder.Environment.IsDevelopment();

		var services = builder.Services;

		// Registers this same instance, so ConfigureApp and StartHangfireJobs later resolve the
		// object that already has IsDevelopment filled in.
		services.AddSingleton<MachineSettings>(machineConfiguration);

		// Loaded once at startup and used as the default for every HTTPS endpoint; a malformed
		// certificate makes startup throw.
		var certificate = GetCertificate();

		builder.WebHost.ConfigureKestrel(serverOptions =>
		{
			serverOptions.ConfigureHttpsDefaults(configureOptions: httpsOptions =>
			{
				httpsOptions.ServerCertificate = certificate;
			});
		});


		services.AddCors(options => options.AddPolicy(name: CorsPolicyName,
			policy =>
			{
				policy.AllowAnyOrigin().AllowAnyMethod().AllowAnyHeader();
			}));

		// LoggerWithEventName needs IHttpContextAccessor in its constructor, so the accessor must
		// be registered.
		services.AddHttpContextAccessor();
		AddSpecializedLogging(services, builder.Configuration);

		// Enums are read and written as their names rather than their numeric values.
		services.AddControllers()
			.AddJsonOptions(options => options.JsonSerializerOptions.Converters.Add(new JsonStringEnumConverter()));


		// Add API key authenticaton services.
		services.AddAuthentication(ApiKeyAuthenticationHandler.AuthenticationScheme)
			.AddScheme<ApiKeyOptions, ApiKeyAuthenticationHandler>(ApiKeyAuthenticationHandler.AuthenticationScheme, options =>
			{
				// The header name must match the Name in the Swagger security definition, so the
				// UI sends the key where the handler looks for it.
				options.HeaderName = "X-API-KEY";
				options.TokenValue = machineConfiguration.ApiKey;
			});

		services.AddEndpointsApiExplorer();
		services.AddSwaggerGen(setup =>
		{
			setup.AddSecurityDefinition(name: "ApiKey", securityScheme: new OpenApiSecurityScheme
			{
				In = ParameterLocation.Header,
				Description = "Please specify ApiKey.",
				Name = "X-API-KEY",
				Type = SecuritySchemeType.ApiKey
			});

			// The requirement refers to the definition through Id "ApiKey", which must equal the
			// name given to AddSecurityDefinition.
			setup.AddSecurityRequirement(new OpenApiSecurityRequirement
					{
						{
							new OpenApiSecurityScheme
							{
								Reference = new OpenApiReference
								{
									Type = ReferenceType.SecurityScheme,
									Id = "ApiKey"
								}
							},
							new List<string>()
						}
					});
		});


		services.AddHangfire(config =>
		{
			// Storage lives only in memory, so jobs and schedules are lost on restart and are
			// rebuilt by StartHangfireJobs at each startup.
			config.UseStorage(new MemoryStorage());
		});
		// A single worker means queued jobs run one at a time, never in parallel.
		services.AddHangfireServer(options => { options.WorkerCount = 1; });
		AddHangfireJobs(services);


		// --- Custom services ---
		InitializeApiServices(services);
		InitializeMachineServices(services, machineConfiguration, builder.Environment.IsDevelopment());
	}

	private static async Task ConfigureApp(WebApplication app)
	{
		// --- Configure the HTTP request pipeline. ---
		var machineConfiguration = app.Services.GetRequiredService<MachineSettings>();

		// Registered first, so it runs before Swagger, authentication and controllers. A request
		// whose remote address is null passes through. For any other non-loopback address the
		// connection is closed with no response.
		app.Use(async (context, next) =>
		{

			if (context.Connection.RemoteIpAddress != null && !IPAddress.IsLoopback(context.Connection.RemoteIpAddress))
			{
				context.Connection.RequestClose();
				return;
			}

			await next();
		});

		if (machineConfiguration.ShowSwagger)
		{
			app.UseSwagger();
			app.UseSwaggerUI();
		}

		// Authentication runs before CORS and authorization, so the API-key principal is set by
		// the time authorization checks it.
		app.UseHttpsRedirection();
		app.UseAuthentication();
		app.UseCors(CorsPolicyName);
		app.UseAuthorization();
		app.MapControllers();

		// Resolves MachineStatusUpdateJobs, so AddHangfireJobs must have registered it during
		// ConfigureServices.
		StartHangfireJobs(app.Services);

		await MelviTecUtility.InitializeServices(app.Services);
	}

	private static void InitializeApiServices(IServiceCollection services)
	{
		services.AddSingleton<CmsInteractionService>();
	}

	private static void InitializeMachineServices(IServiceCollection services, MachineSettings config, bool useDevelopment)
	{
		var paths = new ApplicationPaths(config.ApplicationPaths.WorkDirectory);
		services.AddSingleton<ApplicationPaths>(paths);
		services.AddSingleton<DeviceConfiguration>(config.DeviceConfiguration);

		// Combines the COM port names from ComPortSettings with the POS timeout from
		// DeviceConfiguration; only the production branch uses it.
		var hardwareConfiguration = new HardwareConfiguration
			{
				PosCom = config.ComPortSettings.PosCom,
				PosTimeout = config.DeviceConfiguration.PosTimeout,
				MicroControllerCom = config.ComPortSettings.MicroControllerCom
			};

		if (useDevelopment)
		{
			MelviTecUtility.AddServicesForDevelopment(services);
		}
		else
		{
			MelviTecUtility.AddServicesForProduction(services, paths, hardwareConfiguration, config.DeviceConfiguration);
		}
	}

	private static void AddSpecializedLogging(IServiceCollection services, IConfiguration configuration)
	{

		// This separate factory does not go through the host's logging setup. It logs Debug and
		// above, but Microsoft.AspNetCore only from Warning, and writes to the console and to a
		// file.
		var loggerFactory = LoggerFactory.Create(builder =>
		{
			builder.SetMinimumLevel(LogLevel.Debug);
			builder.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
			builder.AddSimpleConsole();
			var fileLoggerConfiguration = configuration.GetSection("Logging");
			builder.AddFile(fileLoggerConfiguration, options =>
			{
				options.FormatLogEntry = (msg) =>
				{
					// Example line: local time in round-trip format, tab, "WARN", tab, "[Name]",
					// tab, "[0]" when the event has no name, tab, message. With an exception, its
					// type, message and a stack trace on a new line are appended.
					var shortLogLevel = GetShortLogLevel(msg.LogLevel);
					if (msg.Exception == null)
						return $"{DateTime.Now:O}\t{shortLogLevel}\t[{msg.LogName}]\t[{msg.EventId.Name ?? "0"}]\t{msg.Message}";
					return $"{DateTime.Now:O}\t{shortLogLevel}\t[{msg.LogName}]\t[{msg.EventId.Name ?? "0"}]\t{msg.Message} => {msg.Exception.GetType().FullName}: {msg.Exception.Message}\r\n{msg.Exception.StackTrace}";
				};
			});
		});

		services.AddSingleton(loggerFactory);
		// Open generic and transient, so each ILogger<T> resolution builds a new wrapper that
		// captures the trace identifier of the request active at that moment.
		services.AddTransient(typeof(ILogger<>), typeof(LoggerWithEventName<>));
	}

	private static X509Certificate2 GetCertificate()
	{
		// Self-signed for localhost and 127.0.0.1, made for this project (no password).
		var base64 = "MIIJ/wIBAzCCCbUGCSqGSIb3DQEHAaCCCaYEggmiMIIJnjCCBBIGCSqGSIb3DQEHBqCCBAMwggP/AgEAMIID+AYJKoZIhvcNAQcBMFcGCSqGSIb3DQEFDTBKMCkGCSqGSIb3DQEFDDAcBAgGLR/bYSUv/gICCAAwDAYIKoZIhvcNAgkFADAdBglghkgBZQMEASoEEOS20mtBSUwfzECiygvFkluAggOQPKOmS6nbHSkU/8G6obPKK72C6fCIjVSQlhbjS3gZb8FgXuIRFp/qJnTcFJDh9L3BGi3ODcaIso0p/oUeUEk7fEd5YjMkExH+NOsyvE0dq00BQnxI2Ol8TTNBwupCh6Zs921z8lTIML4+qeNXkhFQ5NOH+pO+0z2UI1ZflaVazJCtAbBBVnCzjCeCUBu/Vr79+U/eouiOCvIrmTsW9kBrqL2r+LOlx1nfVVF7XgV0duyfL88ha1teuAcJIp05UPl/bO9uPEPs9w/3QtoPF2M3o0Irb8OEdpghK1bA3UVrYwCNOt5QbJMjYbDRixMIZFRmUxbsiG19rJl+doP4iPM/0hCss6tsA/TX70weu+hh23mCeSJNbdvzCNetJhpjQeZn8XREUgLbhH1R+95BoL+LpEEhDUbmytZtbw5Ncqvl3p8q5AL77T+5Rx3sfG2QlpZ5oz1ndQJlBy9CKOTtxo5maVOCVGS/TDL2IAfvc6lBKerZ3USUHG0ABLhMxDh7bx7m4siMoTPt+kJ2oWlxYmKJ1kA0d4efZwjQNPiDtO2TYfSrk6RtMR7PdqjIoJhWDb+tJTquoYWL9WAbvlsCfaYLw4MAXPKPjuOWSrOR72L7T+o/A/QJKauLSiIDUXPVZe/tMuNIjVQDa0VtFPE8R4ua5lctwK8MrWBL2fg6Z36PQCkgZkGXUJnqmG+7gt3KIpM1UJLLPNLGCxT9UlhImR1v3knQ8a2Fk/DJuLwuFCb5MMKNvg2s3nTpeh4dK3jeL5SP1W/yZA7kVIECIQW9dZ/cCOjxlIMyPj3Xw9hKh4lfkEF93prN1rhvovt0bXQ2CdrvGuiA7XzwkMeKTBM3+FosD8mdO+oG728tCPJ9SKwr/fkjeBf/JrxixkVrjcG5MMun41c67uI1qQoEzOpH1SdCrVizd18cix5VbH7wMgXZt+6sU9Oct523gbGTpqhlJZTpqDYta+9b4yvJ3j9yuT5eK4g73N1wfJjnjCqbk3WwXl52uS/17pg/cwGtNS6PJAbTyz52Cd2pZdqAD4iRqcCmwO9mes22tBRHNRh7Hosnl9ddMlKAY8ox8k5ExG6mju8h15jGG70RtfFSShWzjgUztKGbrtBRPiL+Q6OKRJt/uztWIFAEK1TcBnh3E6EaqEeHsH9pH4AbiurVwWLbcv/+ChglU4X9TwZPsGZAhRFVDQI/JHGzZH2thBqc7eQdPr+IMIIFhAYJKoZIhvcNAQcBoIIFdQSCBXEwggVtMIIFaQYLKoZIhvcNAQwKAQKgggUxMIIFLTBXBgkqhkiG9w0BBQ0wSjApBgkqhkiG9w0BBQwwHAQIU58fb064GcACAggAMAwGCCqGSIb3DQIJBQAwHQYJYIZIAWUDBAEqBBClrS5M0gxIfipbLtKIlFhqBIIE0L2Zyed/qTEnH4yQVGIxSwGhU3UT7pGM8u4PU/f5//57KtiVsG79iFkZxVpZs+prHLrcc5akZjbBiRpVR2soRYzcShLU5Jnx0YgGHSas+dEd37fFMqjPUHZGWWrlYp5X8l+FP77ScgWdK2rOcpvGL1xybp2c7LEaEf2fbUIj2jhbv73N+jSNl/w31xh2LNCaiQBcuMaH6J5yHNA285A0sz8pwlejTSdZ895Sx4Bo3u+aUAPGT0euLE3MAHlHbTiNvQd+Dn+IjIhQ8VCuLuZZwMXH973FY2acLaHZKGJ2MN9hXeafVi36bI7JyI6ox6MmgbHd8dJbxu0vUuZ2fr8Hm/QeuG8YHY+uh+e4CPX87HKSVQc/iqESSlHwP0rR/ydDoTqnEmCiWHjUK+o6DzZK7TJfvZYf5JsbvNAQ7sDUFr84+ruIoo4e9nMtZtnvLUDAU4YizqqkpJt5s8iCDfhXJZqnoEw5tmr5g8Ns88bCgJ+CzhnHWs0xVDQ8MbHjK+9uaJF96zQIqmjVljtlfWV5RibcyCjBhFDlb5G7a3V8XGoVEDxcp1vFO33afnkigp61vUV1EfGBY5RJkoeLvRCTsCIhCnFuGZ6pkKPuKKA+q2K3TL7VqVOnX6swIkrDOObWE4NLfs9Hc36PvjlO9tzrPNvSrbNUWipQDcJhm8xKJ/PCxEuvi3t4ntYE/ky6EdtXWXwzS7q19Z9hNo5lSTq51sMwg97+6pluB7Sv4D4m1sd6EekfPmknWtQbM7P3N1UaxrBBpchoJePaV8JrC6a/O7Ruq7RLkuAVmo8+NpeHQKbRW7aD4FSSsv93q2krkoMbWOdjwP2/yxdIyadZJe7EZNkCH3tCIh2t/N0aCUqcHrblAVYhXf5BYWROvPuVgXjBmUul27Y6VuNLoy49WL8TPCWDvboqsKLCWmPAymByI5lN0RRtPZOa5WsTKEBSvDUik1rJjscytVhcPtgcPX+3Bh7/UtzjD3PyZ6hna0oztqMgnCEdqrTV1LYHpb6xjavurkpekD02/qLtbKgylRmnVetCYydHggOkBf6o0j5dLmhgjnAB+2AIMUllUvHNi7ggq3umoA2aThjjUHruCF/V9LA2EZNlSJI3ysSGXP6fekVL/U5UB2fpJoXw/cAIHuoRlzgEauo9kQd4788OJEWEsC4YHD77MhvszeNg3fgc05CTraR+mkpH3YSBT99nyj3ODhH9o8BfMoZd4MB8S8pZ4+jLaG5iIs9VBWTyRuqMpZosV/Fd1LhNkyW0xb6yf1PjbN0zhYzClChUDiKg4wW9ZnGT2L9BpnVuWSgzvHj/Gc4ChYygcqDcjvR03j3VI9Qiik5CufuXim/E75ClHk4ZONEBdsSP7QIFIIqaX1yIC1lXudO8PEnACQ0StFVsNrAk4EPVTHrXJPSGJm9ErwwaPgEvGT42XmJ85KngdYq5vMBxySypmlbZIPczJ8OVJGGg8Gs28zwXMV1c0Cee4noYl5cpzuIsp9TEroVfXOW/RtZVsJeHTgbCo4uFRpyxeFQ67y1pq10xgLcPtF97ncVmEY2XAPwfEuoUxsQEP28ltpcF45HtnLDj48Oi0XZQOIXNyrSDcZtTZVSmlVmvirTW/m6cd8Lnm6sNfrPdYVrHxkzHMSUwIwYJKoZIhvcNAQkVMRYEFP4p7XbyBkjMtiFcvmCTV62VLNiyMEEwMTANBglghkgBZQMEAgEFAAQg8DTQUN03lWHKslp/P3CWDmDwj+e+IqF3VF1PXaNflUMECPIRMizk97ABAgIIAA==";
		var bytes = Convert.FromBase64String(base64);

		return new X509Certificate2(bytes);
	}

	/// <summary>
	/// Maps levels to four-letter tags so the file columns line up.
	/// </summary>
	private static string GetShortLogLevel(LogLevel logLevel)
	{
		switch (logLevel)
		{
			case LogLevel.Trace: return "TRCE";
			case LogLevel.Debug: return "DBUG";
			case LogLevel.Information: return "INFO";
			case LogLevel.Warning: return "WARN";
			case LogLevel.Error: return "FAIL";
			case LogLevel.Critical: return "CRIT";
		}

		// Any level not listed, such as LogLevel.None, falls back to its upper-cased name, e.g.
		// "NONE".
		return logLevel.ToString().ToUpper();
	}

	private static void AddHangfireJobs(IServiceCollection services)
	{
		services.AddSingleton<MachineStatusUpdateJobs>();
	}

	private static void StartHangfireJobs(IServiceProvider services)
	{
		var machineConfiguration = services.GetRequiredService<MachineSettings>();
		var recurringJobManager = services.GetRequiredService<IRecurringJobManager>();
		var machineStatusJob = services.GetRequiredService<MachineStatusUpdateJobs>();
		// The cron expression from MachineStatusCron sets when StatusUpdateJob fires; Hangfire
		// records the method call from the expression.
		recurringJobManager.AddOrUpdate(MachineStatusJobId, () => machineStatusJob.StatusUpdateJob(), machineConfiguration.MachineStatusCron);

	}

}

/// <summary>
/// Passes every call to a logger created from the registered factory, but replaces each event id
/// with id 0 named after the request trace identifier.
/// </summary>
class LoggerWithEventName<T> : ILogger<T>
{
	private readonly ILogger<T> _logger;
	private readonly string _eventName;

	public LoggerWithEventName(ILoggerFactory loggerFactory, IHttpContextAccessor contextAccessor)
	{
		_logger = loggerFactory.CreateLogger<T>();
		// Outside a request, for example in a Hangfire job or at startup, HttpContext is null and
		// _eventName stays null, so the file format prints "0".
		if (contextAccessor.HttpContext != null)
			_eventName = $"TraceIdentifier:{contextAccessor.HttpContext.TraceIdentifier}";
	}

	public IDisposable BeginScope<TState>(TState state)
	{
		return _logger.BeginScope(state);
	}

	public bool IsEnabled(LogLevel logLevel)
	{
		return _logger.IsEnabled(logLevel);
	}

	public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
	{
		// The caller's eventId is discarded and only the trace-identifier name is kept.
		_logger.Log(logLevel, new EventId(0, _eventName), state, exception, formatter);
	}
}
