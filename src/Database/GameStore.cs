using System;
using System.Collections.Generic;
using System.Text.Json;
using Cross_platform.Server.Auth;
using Cross_platform.Shared.DTOs;
using Cross_platform.Shared.Enums;

namespace Cross_platform.Server.Database;

/// <summary>
/// Where the game keeps its accounts and characters.
/// </summary>
public interface ICharacterStore
{
    /// <summary>
    /// Null for an unknown name. CharacterDatabase matches the name ignoring case.
    /// </summary>
    AccountModel GetAccount(string username);
    /// <summary>By id. Null if there is no such account.</summary>
    AccountModel GetAccountById(string accountId);
    /// <summary>False if the name is taken. The created account comes back through
    /// <paramref name="account"/>.</summary>
    bool CreateAccount(string username, string passwordHash, out AccountModel account);
    void SaveAccount(AccountModel account);
    void NoteLogin(string accountId);
    /// <summary>
    /// The top of a leaderboard across every account.
    /// </summary>
    List<LeaderboardEntry> Leaderboard(LeaderboardKind kind, int count);
    List<CharacterSummaryDto> GetCharacterList(string accountId);
    CharacterFullStateDto LoadCharacter(string accountId, string characterId);
    void SaveCharacter(string accountId, CharacterFullStateDto state);
    /// <summary><paramref name="appearance"/> is the client's starting look.</summary>
    bool CreateCharacter(string accountId, string name, VocationId vocation, out CharacterFullStateDto created, byte appearance = 0);
    /// <summary>Every account, for the support tools.
    /// Not meant as a per-request call in a web handler.</summary>
    IEnumerable<AccountModel> AllAccounts();
}

/// <summary>A registered world and how full it is.
/// <c>Host</c> / <c>Port</c> / <c>Protocol</c> are what a client needs to connect.
/// </summary>
public sealed record WorldStatus(
    string Name,
    string Host,
    int Port,
    int Protocol,
    int Online,
    int MaxPlayers);

/// <summary>Account bans.</summary>
public interface IBanStore
{
    BanList.Ban Active(string account);
    void Add(string account, TimeSpan? duration, string reason, string by);
    bool Remove(string account);
    IEnumerable<BanList.Ban> All { get; }
}
