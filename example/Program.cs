using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using Dorvalix.Example;
using Dorvalix.Plugins.Openprovider;
using Dorvalix.Sdk.Plugins.Registrar;
using Microsoft.Extensions.Logging;

// Usage: Example <OperationAsync> <context.json>. The setting OPENPROVIDER_CERT_FILE names the stand-in's
// certificate, by default openprovider-stub.pem in the temporary folder, where the stand-in writes it.
// The result goes to standard output as JSON, the plug-in's log to standard error.
if (args.Length != 2 || typeof(IRegistrarWhoisPlugin).GetMethod(args[0]) is not { } operation)
{
    Console.Error.WriteLine("usage: Example <operation of IRegistrarWhoisPlugin> <context.json>");
    return 2;
}

var json = new JsonSerializerOptions
{
    Converters = { new JsonStringEnumConverter() },
    WriteIndented = true,
    Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
};
var context = JsonSerializer.Deserialize(File.ReadAllText(args[1]), operation.GetParameters()[0].ParameterType, json);

using var loggers = LoggerFactory.Create(logging => logging.AddConsole(console => console.LogToStandardErrorThreshold = LogLevel.Trace));
var transport = new CertificateTransport(Environment.GetEnvironmentVariable("OPENPROVIDER_CERT_FILE") ?? Path.Combine(Path.GetTempPath(), "openprovider-stub.pem"));
var plugin = new OpenproviderRegistrarPlugin(transport, loggers.CreateLogger<OpenproviderRegistrarPlugin>());

var call = (Task)operation.Invoke(plugin, [context, CancellationToken.None])!;
await call;
var result = call.GetType().GetProperty(nameof(Task<object>.Result))!.GetValue(call)!;
Console.WriteLine(JsonSerializer.Serialize(result, result.GetType(), json));
return 0;
