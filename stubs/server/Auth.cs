// Server stand-in: the Supabase sign-in service — sign up, password and refresh-token grants, password recovery.
// Answers SupaAuthResp; refusals carry Supabase's error fields (code, error_code, msg), which the client shows.
using System;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using TorneRex.Sim;

namespace TorneRex.Server
{
    public static class Auth
    {
        [Serializable] public class SupaError { public int code; public string error_code, msg; }

        static IResult Refuse(int status, string errorCode, string msg) => State.Json(new SupaError { code = status, error_code = errorCode, msg = msg }, status);

        static IResult Session(State st, Account a)
        {
            var (access, refresh) = st.IssueTokens(a);
            return State.Json(new SupaAuthResp { access_token = access, refresh_token = refresh, user = new SupaUser { id = a.Id, email = a.Email } });
        }

        static bool ValidEmail(string e)
        {
            int at = e.IndexOf('@');
            return at > 0 && at == e.LastIndexOf('@') && e.IndexOf('.', at) > at + 1 && !e.EndsWith(".") && !e.Contains(' ');
        }

        public static void Map(WebApplication app)
        {
            app.MapPost("/auth/v1/signup", async (HttpContext ctx, State st) =>
            {
                var c = await State.Body<SupaCred>(ctx);
                var email = (c.email ?? "").Trim();
                if (!ValidEmail(email)) return Refuse(400, "validation_failed", "Unable to validate email address: invalid format");
                if ((c.password ?? "").Length < 6) return Refuse(422, "weak_password", "Password should be at least 6 characters.");
                lock (st.Gate)
                {
                    if (st.FindByEmail(email) != null) return Refuse(422, "user_already_exists", "User already registered");
                    // A session is returned at once, whereas Supabase with email confirmation
                    // turned on answers sign-up without a session until the address is confirmed.
                    return Session(st, st.Register(email, c.password));
                }
            });

            app.MapPost("/auth/v1/token", async (HttpContext ctx, State st) =>
            {
                var grant_type = ctx.Request.Query["grant_type"].ToString();
                if (grant_type == "password")
                {
                    var c = await State.Body<SupaCred>(ctx);
                    lock (st.Gate)
                    {
                        var a = st.FindByEmail((c.email ?? "").Trim());
                        if (a == null || a.Password != c.password) return Refuse(400, "invalid_credentials", "Invalid login credentials");
                        return Session(st, a);
                    }
                }
                if (grant_type == "refresh_token")
                {
                    var r = await State.Body<SupaRefresh>(ctx);
                    lock (st.Gate)
                    {
                        var a = st.SpendRefreshToken(r.refresh_token);
                        if (a == null) return Refuse(400, "refresh_token_not_found", "Invalid Refresh Token: Refresh Token Not Found");
                        return Session(st, a);
                    }
                }
                // Supabase also accepts other grants, such as pkce and id_token, but this stub
                // refuses every grant except password and refresh_token.
                return Refuse(400, "unsupported_grant_type", "unsupported grant_type: " + grant_type);
            });

            // Supabase answers the same whether or not the email has an account; the "email" is a line on the console.
            app.MapPost("/auth/v1/recover", async (HttpContext ctx, State st) =>
            {
                var email = ((await State.Body<SupaRecover>(ctx)).email ?? "").Trim();
                if (!ValidEmail(email)) return Refuse(400, "validation_failed", "Unable to validate email address: invalid format");
                lock (st.Gate)
                    if (st.FindByEmail(email) != null) Console.WriteLine("[server] password reset email sent to " + email);
                return Results.Content("{}", "application/json");
            });
        }
    }
}
