/*
 * Declares the three leaderboard kinds: Level, PvpKills and Bounty.
 */
namespace Cross_platform.Server.Database;

/// <summary>
/// Members take implicit values 0, 1 and 2 in this order.
/// </summary>
public enum LeaderboardKind { Level, PvpKills, Bounty }
