// Server stand-in: the in-memory store — the seed data, accounts, tokens and open sockets. Areas add their own
// seed fields, account fields and store members in their own files (Seed, Account and State are partial).
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using TorneRex.Sim;
using UnityEngine;

namespace TorneRex.Server
{
    /// <summary>The data file's shape (seed.json).</summary>
    [Serializable] public partial class Seed
    {
        public CatalogData catalog;
        public long startingCoins;
        public long[] levelXp;      // XP each level needs to reach the next (the last one repeats)
    }

    public sealed partial class Account
    {
        public string Id, Email, Password, Name;
        public int Discriminator;
        public bool Invisible;
        public long Coins, TotalXp;
        /// <summary>Name#tag, or "" until a name is picked.</summary>
        public string Handle => string.IsNullOrEmpty(Name) ? "" : Name + "#" + Discriminator;
    }

    public sealed class Conn
    {
        public WebSocket Ws;
        public readonly SemaphoreSlim SendLock = new SemaphoreSlim(1, 1);
    }

    public sealed partial class State
    {
        /// <summary>Held by every handler while it reads or changes the store.</summary>
        public readonly object Gate = new object();
        public readonly Seed Seed;
        public readonly Dictionary<string, Account> Accounts = new Dictionary<string, Account>();
        readonly Dictionary<string, Account> _byEmail = new Dictionary<string, Account>(StringComparer.OrdinalIgnoreCase);
        readonly Dictionary<string, Account> _access = new Dictionary<string, Account>();
        readonly Dictionary<string, Account> _refresh = new Dictionary<string, Account>();
        readonly Dictionary<string, List<Conn>> _sockets = new Dictionary<string, List<Conn>>();

        /// <summary>Raised (under Gate) when an account is made: areas give it its starting things.</summary>
        public event Action<Account> AccountCreated;
        /// <summary>Raised when an account's online state may have changed (socket opened/closed, invisible).</summary>
        public event Action<Account> PresenceChanged;
        /// <summary>Socket message handlers by the message's `type`.</summary>
        public readonly Dictionary<string, Action<Account, string>> OnMessage = new Dictionary<string, Action<Account, string>>();

        public State(string seedPath) { Seed = JsonUtility.FromJson<Seed>(File.ReadAllText(seedPath)); }

        public Account FindByEmail(string email) => email != null && _byEmail.TryGetValue(email, out var a) ? a : null;

        public Account Register(string email, string password)
        {
            var a = new Account { Id = Guid.NewGuid().ToString(), Email = email, Password = password, Discriminator = Accounts.Count + 1, Coins = Seed.startingCoins };
            Accounts[a.Id] = a;
            _byEmail[email] = a;
            AccountCreated?.Invoke(a);
            return a;
        }

        /// <summary>A fresh access and refresh token pair for the account.</summary>
        public (string access, string refresh) IssueTokens(Account a)
        {
            var access = NewToken();
            var refresh = NewToken();
            _access[access] = a;
            _refresh[refresh] = a;
            return (access, refresh);
        }

        public Account ByAccessToken(string token)
        {
            lock (Gate) return !string.IsNullOrEmpty(token) && _access.TryGetValue(token, out var a) ? a : null;
        }

        /// <summary>The refresh token's account, the token spent (each is good once), or null.</summary>
        public Account SpendRefreshToken(string token)
        {
            if (string.IsNullOrEmpty(token) || !_refresh.TryGetValue(token, out var a)) return null;
            _refresh.Remove(token);
            return a;
        }

        static string NewToken() => Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)).TrimEnd('=').Replace('+', '-').Replace('/', '_');

        public Account Find(string id) => id != null && Accounts.TryGetValue(id, out var a) ? a : null;

        /// <summary>Level, XP into it and XP it needs, from an account's total XP and the seed's level table.</summary>
        public (int level, long xp, long xpToNext) Level(long totalXp)
        {
            int level = 1;
            var table = Seed.levelXp ?? Array.Empty<long>();
            while (table.Length > 0)
            {
                var need = table[Math.Min(level - 1, table.Length - 1)];
                if (need <= 0 || totalXp < need) return (level, totalXp, need);
                totalXp -= need;
                level++;
            }
            return (level, totalXp, 0);
        }

        // ---- sockets -----------------------------------------------------------------

        public bool Online(Account a) { lock (Gate) return !a.Invisible && _sockets.TryGetValue(a.Id, out var l) && l.Count > 0; }

        public Conn Open(Account a, WebSocket ws)
        {
            var c = new Conn { Ws = ws };
            lock (Gate)
            {
                if (!_sockets.TryGetValue(a.Id, out var l)) _sockets[a.Id] = l = new List<Conn>();
                l.Add(c);
            }
            RaisePresence(a);
            return c;
        }

        public void Close(Account a, Conn c)
        {
            lock (Gate) if (_sockets.TryGetValue(a.Id, out var l)) l.Remove(c);
            RaisePresence(a);
        }

        public void RaisePresence(Account a) => PresenceChanged?.Invoke(a);

        /// <summary>Sends a JSON message (it carries its `type`) to every open socket of the account.</summary>
        public Task Push(string accountId, string json)
        {
            Conn[] conns;
            lock (Gate) conns = _sockets.TryGetValue(accountId ?? "", out var l) ? l.ToArray() : Array.Empty<Conn>();
            var bytes = Encoding.UTF8.GetBytes(json);
            var sends = new List<Task>();
            foreach (var c in conns) sends.Add(Send(c, bytes));
            return Task.WhenAll(sends);
        }

        static async Task Send(Conn c, byte[] bytes)
        {
            await c.SendLock.WaitAsync();
            try { if (c.Ws.State == WebSocketState.Open) await c.Ws.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, CancellationToken.None); }
            catch (Exception e) when (e is WebSocketException || e is ObjectDisposedException) { }
            finally { c.SendLock.Release(); }
        }

        // ---- HTTP helpers ----------------------------------------------------------------

        /// <summary>A JSON answer of a client DTO (JsonUtility, so the shapes are the client's own).</summary>
        public static IResult Json(object dto, int status = 200) => Results.Content(JsonUtility.ToJson(dto), "application/json", Encoding.UTF8, status);

        /// <summary>The request body as T (an empty or unreadable body gives a fresh T).</summary>
        public static async Task<T> Body<T>(HttpContext ctx) where T : new()
        {
            var text = await new StreamReader(ctx.Request.Body).ReadToEndAsync();
            try { return string.IsNullOrWhiteSpace(text) ? new T() : JsonUtility.FromJson<T>(text) ?? new T(); } catch (ArgumentException) { return new T(); }
        }
    }

    public static class HttpContextAccount
    {
        /// <summary>The signed-in caller (set by the token check).</summary>
        public static Account Account(this HttpContext ctx) => ctx.Items[typeof(Account)] as Account;
    }
}
