/*
 * Immutable records hold a subscription's type, version and conditions, and an acceptance outcome.
 */
using System;
using System.Collections.Generic;

namespace Beacon.Infrastructure;

/// <summary>
/// Record equality compares Condition by reference, not by the dictionary's contents.
/// </summary>
public sealed record TwitchSubscription(string Type, string Version, IReadOnlyDictionary<string, string> Condition);
public sealed record TwitchSubscriptionResult(bool Accepted, string Message = "");
