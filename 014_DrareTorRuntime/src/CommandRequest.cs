using System.Text.Json;
using System.Text.Encodings.Web;
using DrareTor.Runtime.Core;
using DrareTor.Runtime;
using System.Text.Json.Serialization;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace DrareTor.Runtime;

/// <summary>Command request carrying the raw value as a JsonElement.</summary>
public sealed record CommandRequest(System.Text.Json.JsonElement Value);
