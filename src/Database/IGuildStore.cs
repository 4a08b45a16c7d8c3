namespace Cross_platform.Server.Database;

public interface IGuildStore
{
    /// <summary>Case-insensitive check across all worlds - guild names are server-wide.</summary>
    bool NameTaken(string name);

    /// <summary>
    /// Guild ids are distinct from names; names are checked server-wide and case-insensitively by
    /// NameTaken.
    /// </summary>
    GuildModel Get(string guildId);

    /// <summary>Create a guild with the given leader as its only member. Returns null if the
    ///     name is taken or invalid.</summary>
    GuildModel Create(string name, string leaderCharId, string leaderName);

    /// <summary>
    /// Persists a guild fetched or created here; Delete removes it by id.
    /// </summary>
    void Save(GuildModel guild);
    void Delete(string guildId);
    IEnumerable<GuildModel> All();
}
