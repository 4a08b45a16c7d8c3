using System;
using System.Collections.Generic;
using System.Text.Json;
using Cross_platform.Shared.DTOs;

namespace Cross_platform.Server.Database;

/// <summary>
/// Character state pushed to disk on one background thread, latest copy wins per
/// character, so a slow disk doesn't hold up the game loop. A write that fails
/// stays queued and is tried again. <c>Flush</c> at shutdown, because anything
/// still queued when the process dies is lost.
/// </summary>
public sealed class CharacterSaver : IDisposable
{
    /// <summary>
    /// Counts characters with a save waiting, including the one being written.
    /// </summary>
    public int Backlog { get { lock (_gate) { return _pending.Count; } } }

    private readonly ICharacterStore _store;
    private readonly Action<string> _log;
    private readonly object _gate = new();
    /// <summary>Latest state per character. A second save while the first is still
    /// queued just replaces the JSON, so the character keeps its place in line.</summary>
    private readonly Dictionary<string, Pending> _pending = new();
    /// <summary>
    /// Character ids in write order. Each id appears at most once, because Save only enqueues ids
    /// not already in _pending.
    /// </summary>
    private readonly Queue<string> _order = new();
    // The write currently in flight, so Flush waits for it to land.
    private int _writing;
    private readonly System.Threading.Thread _thread;
    /// <summary>
    /// Set only by Dispose, after Flush has had its chance.
    /// </summary>
    private bool _stopping;

    /// <summary>One character's latest serialized state, waiting to be written.</summary>
    private sealed class Pending
    {
        /// <summary>
        /// Bumped on each replacement. The writer compares it after a write to see whether newer
        /// state arrived meanwhile.
        /// </summary>
        public int Version;
        public string AccountId = "";
        public string Json = "";
    }

    public CharacterSaver(ICharacterStore store, Action<string> log)
    {
        _store = store;
        _log = log;
        _thread = new System.Threading.Thread(Run) { IsBackground = true, Name = "CharacterSaver" };
        _thread.Start();
    }

    public void Save(string accountId, CharacterFullStateDto state)
    {
        // Serialized on the caller's thread, so the writer never walks lists the
        // game is still changing.
        string json = JsonSerializer.Serialize(state);
        lock (_gate)
        {
            if (_pending.TryGetValue(state.CharacterId, out Pending p))
            {
                // Keeps its place: this character already has a save waiting.
                p.Json = json;
                p.AccountId = accountId;
                p.Version++;
            }
            else
            {
                _pending[state.CharacterId] = new Pending { AccountId = accountId, Json = json };
                _order.Enqueue(state.CharacterId);
            }
            // Wakes the writer and any Flush that is waiting.
            System.Threading.Monitor.PulseAll(_gate);
        }
    }

    /// <summary>
    /// A character's latest state: the queued save if there is one, else the disk.
    /// Returns a fresh copy.
    /// </summary>
    public CharacterFullStateDto Load(string accountId, string characterId)
    {
        lock (_gate)
        {
            // A queued save filed under a different account id is ignored, and the disk copy is
            // read instead.
            if (_pending.TryGetValue(characterId, out Pending p) && p.AccountId == accountId)
            {
                // Deserialized on every call, so the caller can change the result without touching
                // the queued JSON.
                return JsonSerializer.Deserialize<CharacterFullStateDto>(p.Json);
            }
        }
        return _store.LoadCharacter(accountId, characterId);
    }

    /// <summary>
    /// Blocks until the queue is empty and no write is in flight, which is when it's
    /// safe to stop the server. False if it doesn't drain in time.
    /// </summary>
    public bool Flush(TimeSpan? timeout = null)
    {
        // With no timeout, Flush waits indefinitely.
        DateTime deadline = timeout.HasValue ? DateTime.UtcNow + timeout.Value : DateTime.MaxValue;
        lock (_gate)
        {
            // _writing so an empty queue doesn't read as drained while a write is in flight.
            while (_pending.Count > 0 || _writing > 0)
            {
                TimeSpan left = deadline - DateTime.UtcNow;
                if (left <= TimeSpan.Zero)
                {
                    return false;
                }
                // Waits in slices of at most 10 s, so a long drain logs progress. Wait returns
                // false when a slice times out.
                if (!System.Threading.Monitor.Wait(_gate, left < TimeSpan.FromSeconds(10) ? left : TimeSpan.FromSeconds(10)))
                {
                    if (left > TimeSpan.FromSeconds(10))
                    {
                        _log($"[DB] still waiting on {_pending.Count} character save(s)...");
                    }
                }
            }
        }
        return true;
    }

    private void Run()
    {
        int attempts = 0;
        while (true)
        {
            string id;
            Pending p;
            int version;
            lock (_gate)
            {
                // Returns once stopping with an empty queue, so anything queued before Dispose is
                // written first; or once stopping after a failed write, since Dispose has given up
                // on the store by then.
                while (_order.Count == 0 && !_stopping)
                {
                    System.Threading.Monitor.Wait(_gate);
                }
                if (_order.Count == 0 || (_stopping && attempts > 0))
                {
                    return;
                }
                // Peek, not Dequeue: the id stays queued during the write. A Save in the meantime
                // then replaces the JSON instead of enqueuing the id twice.
                id = _order.Peek();
                p = _pending[id];
                // p.Json is read outside the lock. If Save swaps it mid-write, the version differs
                // afterwards and the character is written again.
                version = p.Version;
                _writing++;
            }

            bool wrote;
            try
            {
                // The round trip hands the store its own object, so SaveCharacter's LastSaved
                // stamp never lands on live game state.
                _store.SaveCharacter(p.AccountId, JsonSerializer.Deserialize<CharacterFullStateDto>(p.Json));
                wrote = true;
                attempts = 0;
            }
            catch (Exception ex)
            {
                // Stays on the line, and the writer backs off instead of spinning.
                wrote = false;
                // Logs the first failure and then every 20th (attempts 0, 20, 40...). The counter
                // resets on any success.
                if (attempts++ % 20 == 0)
                {
                    _log($"[DB] saving character {id} failed, will retry: {ex.Message}");
                }
            }

            lock (_gate)
            {
                _writing--;
                _order.Dequeue();
                // Leaves the line only if nothing newer arrived while this write was
                // in flight. Otherwise to the back, so a character saved over and
                // over can never keep the front of the line to itself.
                if (wrote && _pending[id].Version == version)
                {
                    _pending.Remove(id);
                }
                else
                {
                    _order.Enqueue(id);
                }
                System.Threading.Monitor.PulseAll(_gate);
            }
            if (!wrote)
            {
                // Back-off is 100 ms per consecutive failure, capped at 5 s: 300 ms after the
                // third, 5000 ms from the fiftieth.
                System.Threading.Thread.Sleep(Math.Min(5000, 100 * attempts));
            }
        }
    }

    public void Dispose()
    {
        // Allows up to 30 s to drain, then shuts the writer down regardless. Whatever is still
        // queued is lost.
        if (!Flush(TimeSpan.FromSeconds(30)))
        {
            _log($"[DB] gave up on {Backlog} unsaved character(s): the store isn't answering");
        }
        lock (_gate)
        {
            _stopping = true;
            System.Threading.Monitor.PulseAll(_gate);
        }
        // Waits at most 5 s. The thread is a background thread, so it never keeps the process
        // alive.
        _thread.Join(5000);
    }
}
