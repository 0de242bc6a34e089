// Server stand-in: the news feed — the seed's posts, newest first.
using System;
using System.Linq;
using Microsoft.AspNetCore.Builder;
using TorneRex.Sim;

namespace TorneRex.Server
{
    public partial class Seed
    {
        public NewsItem[] news;      // id, title, body, createdAt (ISO, UTC)
    }

    public static class NewsPaths
    {
        public static void Map(WebApplication app)
        {
            app.MapGet("/news", (State st) => State.Json(new NewsResp
            {
                items = (st.Seed.news ?? Array.Empty<NewsItem>()).OrderByDescending(n => n.createdAt, StringComparer.Ordinal).ToArray(),
            }));
        }
    }
}
