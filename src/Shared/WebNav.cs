/*
 * Builds a small HTML navigation bar that links a fixed set of editor pages, each reached at its
 * own port on the loopback address. Links holds the entries in display order. Html walks them to
 * emit one anchor per entry and highlights the entry whose Id equals the caller's current id.
 * Style supplies the CSS for the class names Html writes, and Find looks up an entry by id.
 */
using System.Text;

namespace MelvoVia.Web
{
    /// <summary>
    /// Slim cross-page navigation strip shared by the editor pages.
    /// Each editor is served on its own local port.
    /// </summary>
    public static class WebNav
    {
        /// <summary>
        /// Immutable entry whose readonly fields are set once by the constructor.
        /// </summary>
        public sealed class Link
        {
            public readonly string Id;
            public readonly string Label;
            public readonly int Port;

            public Link(string id, string label, int port)
            {
                Id = id;
                Label = label;
                Port = port;
            }

            public string Url
            {
                get { return "http://127.0.0.1:" + Port + "/"; }
            }
        }

        /// <summary>
        /// Array order is the order the anchors appear in the bar. Find returns the first match, so
        /// a repeated Id would hide any later entry with that Id.
        /// </summary>
        public static readonly Link[] Links = new[]
        {
            new Link("monsters", "Monsters", 8777),
            new Link("searoute", "SeaRoute", 8778),
            new Link("longboat", "Harpoon Longboat", 8779),
            new Link("tradewind", "TradeWind", 8780),
            new Link("safeharbor", "Safe Harbor", 8781),
            new Link("hub", "DFG Hub", 8782),
            new Link("vault", "Viking Vault", 8783),
            new Link("qolvault", "QoL Vault Buttons", 8784),
            new Link("qolinventory", "QoL Inventory Buttons", 8785),
            new Link("cacophony", "Cacophony", 8787),
            new Link("ominous", "Ominous", 8788),
            new Link("pebble", "Pebble", 8789),
            new Link("trolls", "Trolls", 8790),
            new Link("transporter", "Transporter", 8791),
            new Link("skytram", "Sky-Tram", 8792),
            new Link("dockfortress", "Dock Fortress", 8793),
            new Link("odinseye", "Odin's Eye", 8794),
            new Link("skyherd", "Skyherd", 8795),
        };

        /// <summary>
        /// Selectors match the markup Html emits: the nav with class top, the brand span, and the
        /// anchor with class here. Sticky positioning keeps the strip at the top while the page
        /// scrolls.
        /// </summary>
        public const string Style =
            "nav.top{position:sticky;top:0;z-index:20;font-family:Segoe UI,Arial,sans-serif;" +
            "background:#0d1219;border-bottom:1px solid #2b3b4c;padding:6px 14px;" +
            "display:flex;align-items:center;gap:6px;flex-wrap:wrap}\n" +
            "nav.top .brand{color:#7f8fa0;font-size:11px;text-transform:uppercase;" +
            "letter-spacing:.6px;margin-right:8px}\n" +
            "nav.top a{color:#9fc3dd;text-decoration:none;font-size:13px;" +
            "padding:4px 9px;border-radius:5px}\n" +
            "nav.top a:hover{background:#1a2530}\n" +
            "nav.top a.here{background:#3a2b4c;border:1px solid #55406b;color:#efe0ff}\n";

        public static string Html(string currentId)
        {
            StringBuilder w = new StringBuilder();
            w.Append("<nav class='top'><span class='brand'>MelvoVia</span>");
            foreach (Link link in Links)
            {
                w.Append("<a class='");
                // A null or unknown currentId matches no entry, so every anchor gets an empty
                // class and none is highlighted.
                if (link.Id == currentId)
                {
                    w.Append("here");
                }
                w.Append("' href='").Append(link.Url).Append("'>");
                w.Append(link.Label).Append("</a>");
            }
            w.Append("</nav>");
            return w.ToString();
        }

        /// <summary>
        /// Scans the entries in order and returns null when no Id matches, so callers must check
        /// the result before reading Port or Url.
        /// </summary>
        public static Link Find(string id)
        {
            foreach (Link link in Links)
            {
                if (link.Id == id)
                {
                    return link;
                }
            }
            return null;
        }
    }
}
