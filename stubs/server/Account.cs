// Server stand-in: the signed-in account — profile (/me), username, invisibility, coins — and the catalog.
using System;
using System.Linq;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using TorneRex.Sim;

namespace TorneRex.Server
{
    public static class AccountPaths
    {
        [Serializable] public class InvisibleResp { public bool invisible; }

        public static MeResp Me(State st, Account a)
        {
            var (level, xp, xpToNext) = st.Level(a.TotalXp);
            return new MeResp
            {
                accountId = a.Id, handle = a.Handle, displayName = a.Name ?? "", discriminator = a.Discriminator,
                needsUsername = string.IsNullOrEmpty(a.Name), invisible = a.Invisible,
                level = level, xp = xp, xpToNext = xpToNext, totalXp = a.TotalXp,
            };
        }

        public static void Map(WebApplication app)
        {
            app.MapGet("/me", (HttpContext ctx, State st) => { lock (st.Gate) return State.Json(Me(st, ctx.Account())); });

            // The rule the client's hint states (3–16 letters, digits, _); a name is one account's at a time
            // (case aside) and keeps the account's #tag. Refusals ride HTTP 200 with error/message.
            app.MapPost("/username", async (HttpContext ctx, State st) =>
            {
                var name = ((await State.Body<UsernameReqBody>(ctx)).username ?? "").Trim();
                var a = ctx.Account();
                if (name.Length < 3 || name.Length > 16 || !name.All(c => char.IsLetterOrDigit(c) || c == '_'))
                    return State.Json(new UsernameResp { error = "INVALID_USERNAME", message = "3–16 letters, digits, _" });
                lock (st.Gate)
                {
                    if (st.Accounts.Values.Any(o => o != a && string.Equals(o.Name, name, StringComparison.OrdinalIgnoreCase)))
                        return State.Json(new UsernameResp { error = "USERNAME_TAKEN", message = "that name is taken — try another" });
                    a.Name = name;
                    return State.Json(new UsernameResp { displayName = a.Name, discriminator = a.Discriminator, handle = a.Handle });
                }
            });

            app.MapPost("/presence/invisible", async (HttpContext ctx, State st) =>
            {
                var b = await State.Body<InvisibleBody>(ctx);
                var a = ctx.Account();
                lock (st.Gate) a.Invisible = b.invisible;
                st.RaisePresence(a);
                return State.Json(new InvisibleResp { invisible = a.Invisible });
            });

            app.MapGet("/catalog", (State st) => State.Json(st.Seed.catalog));

            app.MapGet("/currency", (HttpContext ctx, State st) => { lock (st.Gate) return State.Json(new CurrencyResp { coins = ctx.Account().Coins }); });
        }
    }
}
