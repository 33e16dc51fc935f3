/*
 * The one JSON setting shared by sessions, presets, preferences, rack history, the album manifest
 * and the native engine's messages: snake_case_lower names, case-insensitive reading and enums as
 * their numbers.
 */
using System.Text.Json;

namespace QuaneVo.Core.Models;

public static class QuaneVoJson
{
    /// <summary>
    /// Shared options; no string-enum converter is added, so enums travel as numbers.
    /// </summary>
    public static JsonSerializerOptions Options { get; } = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        PropertyNameCaseInsensitive = true,
    };
}
