/*
 * Holds a connection status as an immutable value: required state and message, plus optional
 * direct flag and path.
 */
using System.IO;
using System.Text.Encodings.Web;
using System.Net.Http;
using System.Net.Http.Json;
using Microsoft.AspNetCore.Http;
using ValriVo.Contracts;
using ValriVo.Domain;

namespace ValriVo.Web.Client;

/// <summary>
/// Direct and Path default to null when omitted, and instances compare by value.
/// </summary>
public sealed record LocalConnectionStatus(string State, string Message, bool? Direct = null, string? Path = null);
