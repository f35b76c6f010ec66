/*
 * One line of the activity feed: an id, a type such as "capture", "pair", "device" or "error", the
 * message text and the time it happened.
 */
namespace JalsaLio.Native.Models;

public sealed record ActivityItem(string Id, string Type, string Message, DateTimeOffset Time);
