/*
 * Configures and runs the API server. It registers controllers with Newtonsoft JSON, Swagger,
 * settings and language support, and the robot, log and telemetry services as singletons. It then
 * starts the socket and log import services and the telemetry client before serving requests.
 */
using Leader.Services;

var builder = WebApplication.CreateBuilder(args);

builder.Services.AddControllers().AddNewtonsoftJson();
builder.Services.AddSwagger(builder.Environment.ApplicationName, "ApiKey");
builder.Services.AddSingleton(typeof(IConfiguration<>), typeof(AppSettingConfiguration<>));
builder.Services.AddHttpContextAccessor();
builder.Services.AddViewLang();
builder.Services.AddSingleton<RobotResources>();
builder.Services.AddSingleton<RobotSocketService>();
builder.Services.AddSingleton<LogImportService>();
builder.Services.AddTelemetryClient<Leader.Services.TelemetryClient>();

var app = builder.Build();

app.UseSwagger();
app.UseSwaggerUI();
app.UseViewLang();

app.Services.GetRequiredService<RobotSocketService>().Start();
app.Services.GetRequiredService<LogImportService>().Start();
app.StartTelemetryClient();

app.Run();
