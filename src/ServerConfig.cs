namespace Cross_platform.Server;

public class ServerConfig
{
    public int Port { get; set; } = 9050;
    public int MaxConnections { get; set; } = 100;
    public string DataDirectory { get; set; } = "data";
    /// <summary>Optional external database connection string; when empty, JSON under <see cref="DataDirectory"/> is used.</summary>
    public string Database { get; set; } = "";
    public string PublicHost { get; set; } = "";
    public string MapName { get; set; } = "verdant_vale";
    public string ServerName { get; set; } = "World 1";
    /// <summary>Account usernames granted admin rights.</summary>
    public string[] Admins { get; set; } = System.Array.Empty<string>();
    /// <summary>When true, character location, resources, and progression persist across logouts.</summary>
    public bool ResumeWhereLoggedOut { get; set; } = true;
    /// <summary>Radius (world units) of each entity's interest set.</summary>
    public float InterestRadius { get; set; } = 60f;
    /// <summary>When true, a test population is spawned.</summary>
    public bool SpawnTestPopulation { get; set; } = true;
    public bool RequireWebLogin { get; set; }
}
