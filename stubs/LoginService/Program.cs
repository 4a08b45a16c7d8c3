// A STAND-IN for the public sign-in service, which lies outside the game server and is not part
// of it. It reads the tables the server's PostgreSQL store keeps (src/Database/schema.sql):
//   dotnet run --project stubs/LoginService -- "<connection string>" ticket <username> <password>
//       checks the password against the account's bcrypt hash and prints a single-use ticket
//       that a world redeems at sign-in (good for 60 seconds);
//   dotnet run --project stubs/LoginService -- "<connection string>" worlds
//       prints the worlds that reported themselves.
using System.Security.Cryptography;
using Npgsql;

if (args.Length < 2 || !(args[1] == "worlds" || (args[1] == "ticket" && args.Length == 4)))
{
    Console.Error.WriteLine("usage: LoginService \"<connection string>\" ticket <username> <password>");
    Console.Error.WriteLine("       LoginService \"<connection string>\" worlds");
    return 2;
}

await using var db = NpgsqlDataSource.Create(args[0]);

if (args[1] == "worlds")
{
    await using var list = db.CreateCommand(
        "SELECT name, host, port, protocol, online, max_players, reported_at FROM worlds ORDER BY name");
    await using var r = await list.ExecuteReaderAsync();
    while (await r.ReadAsync())
    {
        Console.WriteLine($"{r.GetString(0)}  {r.GetString(1)}:{r.GetInt32(2)}  protocol {r.GetInt32(3)}  " +
            $"{r.GetInt32(4)}/{r.GetInt32(5)} online  reported {r.GetDateTime(6):u}");
    }
    return 0;
}

// Usernames match ignoring case, as the server's store does.
await using var find = db.CreateCommand("SELECT account_id, password_hash FROM accounts WHERE lower(username) = lower($1)");
find.Parameters.Add(new NpgsqlParameter { Value = args[2] });
string accountId = null, hash = null;
await using (var r = await find.ExecuteReaderAsync())
{
    if (await r.ReadAsync()) { accountId = r.GetString(0); hash = r.GetString(1); }
}
bool good = false;
// A malformed stored hash makes Verify throw: that is a refusal like a wrong password.
try { good = hash != null && BCrypt.Net.BCrypt.Verify(args[3], hash); } catch { }
if (!good)
{
    Console.Error.WriteLine("Unknown username or wrong password.");
    return 1;
}

string ticket = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
// Expired tickets nobody redeemed are cleared here, so the table doesn't grow.
await using (var sweep = db.CreateCommand("DELETE FROM login_tickets WHERE expires_at <= now()")) { await sweep.ExecuteNonQueryAsync(); }
await using var mint = db.CreateCommand(
    "INSERT INTO login_tickets (ticket, account_id, expires_at) VALUES ($1, $2, now() + interval '60 seconds')");
mint.Parameters.Add(new NpgsqlParameter { Value = ticket });
mint.Parameters.Add(new NpgsqlParameter { Value = accountId });
await mint.ExecuteNonQueryAsync();
Console.WriteLine(ticket);
return 0;
