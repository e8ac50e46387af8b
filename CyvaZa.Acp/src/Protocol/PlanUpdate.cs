/*
 * Defines a session update, tagged "plan", that carries the agent's plan as an array of entries.
 */
using System.Text.Json.Serialization;

namespace CyvaZa.Acp.Protocol;

/// <summary>
/// Publishes the agent's execution plan (step-by-step).
/// </summary>
public sealed record PlanUpdate(
    [property: JsonPropertyName("entries")] PlanEntry[] Entries
) : SessionUpdate("plan");

/// <summary>
/// Priority and status are plain strings, so no set of allowed values is enforced here.
/// </summary>
public sealed record PlanEntry(
    [property: JsonPropertyName("content")] string Content,
    [property: JsonPropertyName("priority")] string Priority,
    [property: JsonPropertyName("status")] string Status);
