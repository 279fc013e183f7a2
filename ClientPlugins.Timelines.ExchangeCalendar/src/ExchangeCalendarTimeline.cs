/*
 * Exposes a calendar timeline's color, calendar id and token state as typed properties, each read
 * and written under one string key in the inherited Properties collection.
 */
using Finkit.ManicTime.Plugins.Timelines;
using System.Collections.Concurrent;
using System;

namespace ClientPlugins.Timelines.ExchangeCalendar;

public class ExchangeCalendarTimeline : Timeline
{
	public int Color
	{
		get => GetPropertyValueOrDefault<int>("Color");
		set => Properties["Color"] = value;
	}

	public string AccessToken
	{
		get => GetPropertyValueOrDefault<string>("AccessToken");
		set => Properties["AccessToken"] = value;
	}

	/// <summary>
	/// Kept as an int array, while the authentication code handles the serialized cache as byte[].
	/// </summary>
	public int[] SerializedTokenCache
	{
		get => GetPropertyValueOrDefault<int[]>("SerializedTokenCache");
		set => Properties["SerializedTokenCache"] = value;
	}

	/// <summary>
	/// The expiry is kept as a string, so callers parse and format it themselves.
	/// </summary>
	public string ValidUntilUtc
	{
		get => GetPropertyValueOrDefault<string>("ValidUntilUtc");
		set => Properties["ValidUntilUtc"] = value;
	}

	/// <summary>
	/// Names the format of SerializedTokenCache; the authentication code always serializes as
	/// MsalV3.
	/// </summary>
	public string SerializedTokenCacheFormat
	{
		get => GetPropertyValueOrDefault<string>("SerializedTokenCacheFormat");
		set => Properties["SerializedTokenCacheFormat"] = value;
	}

	public string ExchangeCalendarId
	{
		get => GetPropertyValueOrDefault<string>("ExchangeCalendarId");
		set => Properties["ExchangeCalendarId"] = value;
	}

	public ExchangeCalendarTimeline(TimelineType timelineType, string typeName, string genericTypeName, Func<Timeline, string> getDefaultDisplayName) : base(timelineType, typeName, genericTypeName, getDefaultDisplayName)
	{
	}
}
