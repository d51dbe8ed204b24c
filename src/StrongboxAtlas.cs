/*
 * Defines the strongbox skill tree for the Atlas. It has a central start node and four six-node
 * branches, each made by rotating one shared offset pattern to 45, 135, 225 or 315 degrees.
 * Register passes Atlas a Cluster with these nodes, a progress line and a display formatter for
 * each effect key. SetIcons sets the node icons and registers the cluster again. Selection writes
 * the taken node ids as a comma-separated string. Authorized checks such a string against the tree
 * and a point budget, then returns a per-key effect sum, or zero for every key if any rule fails.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PovAtlas;
using UnityEngine;

namespace PovStrongboxes
{
    internal static class StrongboxAtlas
    {
        /// <summary>
        /// Used as the cluster id and as the prefix of real node ids; Selection strips Id.Length +
        /// 1 characters to get bare ids.
        /// </summary>
        internal const string Id = "povmodding.strongboxes";
        internal const string ProfilePoints = "povstrongboxes.points";
        /// <summary>
        /// Total points the cluster can award; Build creates 24 branch nodes, so no budget of this
        /// size can hold them all.
        /// </summary>
        internal const int Maximum = 18;

        internal static void Register()
        {
            Atlas.Register(new Cluster
            {
                Id = Id,
                English = "Strongboxes",
                Russian = "Стронгбоксы",
                Maximum = Maximum,
                Earned = () => Boxes.Instance != null ? Boxes.Instance.AtlasBudget : 0,
                Progress = ru =>
                {
                    // Unread books count toward challenges along with points already turned into
                    // books.
                    int books = Boxes.Instance?.Books ?? 0;
                    // Integer division turns earned points into finished books, and the result is
                    // capped at ChallengeCount. For example, 4 points at 2 points per book plus 1
                    // unread book reports 3 challenges.
                    int challenges = Math.Min(Journal.ChallengeCount, (Boxes.Instance?.Points ?? 0) / Journal.PointsPerBook + books);
                    if (!ru)
                        return string.Format("Challenges {0}/{1} · unread books {2}", challenges, Journal.ChallengeCount, books);
                    return string.Format("Испытания {0}/{1} · книг к прочтению {2}", challenges, Journal.ChallengeCount, books);
                },
                EffectDisplays = Displays(),
                Nodes = Nodes
            });
        }

        private static EffectDisplay[] Displays()
        {
            // Treats the value as a fraction with at most one decimal shown, so 0.15 becomes
            // "+15%" and 0.075 becomes "+7.5%".
            string Percent(float value, bool ru)
            {
                return string.Format("+{0:0.#}%", value * 100f);
            }

            // Reports "Yes" whatever the value, for on/off effects such as the last-guardian
            // elite.
            string Toggle(float value, bool ru)
            {
                return ru ? "Да" : "Yes";
            }

            // The first five entries pass difficulty true; these are the guardian-side effects.
            // Several formatters return fixed text and ignore the value; these match nodes whose
            // effect is a flag of 1. Entries without a formatter pass null.
            return new[]
            {
                Display("group", "Additional guardians per wave", "Дополнительные защитники в волне", true),
                Display("life", "Guardian health", "Здоровье защитников", true, Percent),
                Display("stars", "Guardian stars", "Звёзды защитников", true),
                Display("last", "Last guardian becomes elite", "Последний защитник становится элитным", true, Toggle),
                Display("gambit", "Guardian health / reward count", "Здоровье защитников / количество добычи", true, (v, ru) => "+20% / +10%"),
                Display("search", "Discovery radius", "Радиус обнаружения", false, (v, ru) => string.Format("+{0:0} {1}", v, ru ? "м" : "m")),
                Display("scout", "Far sight", "Дальнозоркость", false, (v, ru) => ru ? "120 м" : "120 m"),
                Display("rarity", "Reward rarity", "Редкость добычи", false, Percent),
                Display("quantity", "Reward count", "Количество добычи", false, Percent),
                Display("extra", "Bonus rune roll", "Дополнительный бросок руны", false),
                Display("currency", "Relative currency weight", "Относительный вес валюты", false, (v, ru) => "+18"),
                Display("rare", "Quality from two-affix magic boxes", "Качество добычи магического сундука с двумя аффиксами", false, (v, ru) => "+20%"),
                Display("eliteSpoils", "Elite spoils · star and reward bonus", "Трофеи элиты · звезда и бонус добычи", false, (v, ru) => "+1 ★ / +25%")
            };
        }

        /// <summary>
        /// Returns a comma-separated list of taken node ids. With test points active outside a
        /// diagnostic site, the real nodes are reported instead. Their ids have the cluster Id plus
        /// one separator character stripped, so "povmodding.strongboxes/s1" becomes "s1".
        /// </summary>
        internal static string Selection(string site = null)
        {
            Boxes boxes = Boxes.Instance;
            if (boxes != null && boxes.UsingTestPoints && !Rules.IsDiagnosticSite(site))
                return string.Join(",", boxes.RealStrongboxNodes().Select(id => id.Substring(Id.Length + 1)));
            // Otherwise lists bare ids, in Nodes order, of every node Atlas reports as taken in
            // this cluster.
            return string.Join(",", Nodes.Where(n => Atlas.IsTaken(Id, n.Id)).Select(n => n.Id));
        }

        internal static Func<string, float> Authorized(string selection, int points)
        {
            // Empty or overlong input gives a lookup that returns zero for every key.
            if (string.IsNullOrEmpty(selection) || selection.Length > 256)
                return _ => 0f;

            string[] ids = selection.Split(',');
            var held = new HashSet<string>(ids, StringComparer.Ordinal);
            // A duplicate shrinks the set below the array length, so "s1,s1" is rejected. The
            // start node cannot be bought. Each node costs one point, so "s1,s2,s3" needs at least
            // 3 points. Any id not in Nodes fails.
            if (ids.Length != held.Count || held.Contains("start") || held.Count > points
                || held.Any(id => !Nodes.Any(n => n.Id == id)))
                return _ => 0f;

            // Every held node must connect back to the start node.
            var reached = new HashSet<string>(StringComparer.Ordinal) { "start" };
            // Breadth-first search from Nodes[0], which is the start node because Build adds it
            // first. A link counts in either direction, and only held nodes are entered.
            var queue = new Queue<Node>();
            queue.Enqueue(Nodes[0]);
            while (queue.Count > 0)
            {
                Node node = queue.Dequeue();
                foreach (Node next in Nodes.Where(n => held.Contains(n.Id) && (node.Links.Contains(n.Id) || n.Links.Contains(node.Id))))
                {
                    // Add returns false for a node already reached, so each node is queued at most
                    // once even where links form cycles.
                    if (reached.Add(next.Id))
                        queue.Enqueue(next);
                }
            }

            // reached also holds "start", so every held node is connected exactly when the count
            // is one more. For "s2" alone, start links only to s1, which is not held, so reached
            // stays {start}: 1 is not 2, and the result is zero.
            if (reached.Count != held.Count + 1)
                return _ => 0f;

            // Each call sums the values of the requested key over held nodes. For "s1,s2",
            // "search" gives 14 + 12 = 26 and "rarity" gives 0.
            return key => Nodes.Where(n => held.Contains(n.Id)).Sum(n => n.Effects.TryGetValue(key, out float value) ? value : 0f);
        }

        private static Node[] Build()
        {
            var list = new List<Node>();
            // Must stay first in the list, because Authorized starts its search at Nodes[0]. It
            // links to the first node of each branch.
            list.Add(new Node
            {
                Id = "start",
                English = "Strongboxes",
                Russian = "Стронгбоксы",
                Kind = NodeKind.Central,
                Description = string.Format("Complete challenges and read their books for {0} Atlas points each. {1} challenges, {2} points total. New milestones require 45, 60 and 90 victories.", Journal.PointsPerBook, Journal.ChallengeCount, Maximum),
                RussianDescription = string.Format("Выполняй испытания и читай книги за {0} очка Атласа. Всего {1} испытаний и {2} очков. Новые вехи требуют 45, 60 и 90 побед.", Journal.PointsPerBook, Journal.ChallengeCount, Maximum),
                Links = new[] { "s1", "t1", "l1", "d1" }
            });

            // Each branch passes a one-letter id prefix, a rotation angle in degrees and exactly
            // six nodes, one for each offset and link entry in Add.
            Add(list, "s", 45, new[]
            {
                N("Survey", "Разведка", "Adds 14 m to the strongbox discovery radius.", "+14 м к радиусу обнаружения сундуков.", "search", 14f),
                N("Trail marks", "Следы", "+12 m detection.", "+12 м к радиусу поиска.", "search", 12f),
                N("Cartographer", "Картограф", "+36 m detection.", "+36 м к радиусу поиска.", "search", 36f),
                N("Lookout", "Дозорный", "+18 m detection.", "+18 м к радиусу поиска.", "search", 18f),
                N("Waystones", "Путевые камни", "+20 m detection.", "+20 м к радиусу поиска.", "search", 20f),
                N("Far sight", "Дальнозоркость", "Temporarily reveal undiscovered strongboxes within 120 m.", "Временно показывает ещё не обнаруженные сундуки в радиусе 120 м.", "scout", 1f)
            });
            Add(list, "t", 135, new[]
            {
                N("Fine hinges", "Тонкие петли", "+10% reward rarity.", "+10% к редкости добычи.", "rarity", 0.1f),
                N("Fine locks", "Тонкие замки", "+10% reward rarity.", "+10% к редкости добычи.", "rarity", 0.1f),
                N("Gambler", "Игрок", "+20% guardian health and +10% reward count.", "+20% здоровья защитников и +10% к количеству добычи.", "gambit", 1f),
                N("Silver clasps", "Серебряные застёжки", "+15% reward rarity.", "+15% к редкости добычи.", "rarity", 0.15f),
                N("Gold clasps", "Золотые застёжки", "+20% reward quality from a magic box with two modifiers.", "+20% к качеству добычи магического сундука с двумя аффиксами.", "rare", 1f),
                N("Treasurer", "Казначей", "Add 18 relative weight to the currency pool.", "+18 к относительному весу валюты PoV.", "currency", 1f)
            });
            Add(list, "l", 225, new[]
            {
                N("Pockets", "Карманы", "+5% reward count.", "+5% к количеству добычи.", "quantity", 0.05f),
                N("Satchel", "Сумка", "+6% reward count.", "+6% к количеству добычи.", "quantity", 0.06f),
                N("Runic cache", "Тайник рун", "Add one rune roll if its pool is available.", "Дополнительная попытка выбрать руну из доступного пула PoV.", "extra", 1f),
                N("Double bottom", "Двойное дно", "+7% reward count.", "+7% к количеству добычи.", "quantity", 0.07f),
                N("Trove", "Клад", "+8% reward count.", "+8% к количеству добычи.", "quantity", 0.08f),
                N("Plunder", "Разграбление", "+10% reward count. Combined Atlas bonuses above +45% have reduced impact, capped at +75%.", "+10% к количеству добычи. Свыше +45% суммарный бонус Атласа действует слабее. Предел +75%.", "quantity", 0.1f)
            });
            Add(list, "d", 315, new[]
            {
                N("Guarded", "Под охраной", "+1 guardian per wave.", "+1 защитник в каждой волне.", "group", 1f),
                N("Implacable", "Несгибаемые", "+15% guardian life.", "+15% к здоровью защитников.", "life", 0.15f),
                N("Last stand", "До последнего", "The last guardian of each wave becomes an elite.", "Последний защитник каждой волны становится элитным.", "last", 1f),
                N("Warband", "Боевой отряд", "+2 guardians per wave.", "+2 защитника в каждой волне.", "group", 2f),
                N("Veterans", "Ветераны", "+1 guardian star within the world cap.", "+1 звезда защитникам в пределах лимита мира.", "stars", 1f),
                N("Elite spoils", "Трофеи элиты", "An elite guardian gains one star and grants +25% reward count within the caps.", "Элитный защитник получает +1 звезду в пределах лимита мира и даёт +25% к количеству добычи.", "eliteSpoils", 1f)
            });
            return list.ToArray();
        }

        /// <summary>
        /// Sets only names, descriptions and a single effect; Add fills in Id, Kind, position and
        /// Links afterward.
        /// </summary>
        private static Node N(string name, string ru, string desc, string ruDesc, string effect, float value)
        {
            return new Node
            {
                English = name,
                Russian = ru,
                Description = desc,
                RussianDescription = ruDesc,
                Effects = new Dictionary<string, float> { [effect] = value }
            };
        }

        private static void Add(List<Node> list, string id, int angle, Node[] nodes)
        {
            (int X, int Y)[] offsets = { (132, 0), (216, -104), (325, -94), (360, 30), (229, 78), (340, 136) };
            // Entries are 1-based node numbers within the branch. s1 links to s2 and s5, s2 to s3,
            // s3 to s4, s4 to s5 and s6, s5 to s6, and s6 is an end point.
            int[][] links = { new[] { 2, 5 }, new[] { 3 }, new[] { 4 }, new[] { 5, 6 }, new[] { 6 }, Array.Empty<int>() };
            double radians = Math.PI * angle / 180d;
            double cos = Math.Cos(radians);
            double sin = Math.Sin(radians);
            for (int index = 0; index < nodes.Length; index++)
            {
                Node node = nodes[index];
                node.Id = id + (index + 1).ToString();
                // The third node of each branch is notable, the sixth is the keystone and the rest
                // are small.
                node.Kind = index == 5 ? NodeKind.Keystone : index == 2 ? NodeKind.Notable : NodeKind.Small;
                // Standard 2D rotation of the offset around the start node, rounded to whole
                // units. At 45 degrees, (132, 0) becomes about (93.3, 93.3), stored as (93, 93).
                // At 135 degrees it becomes (-93, 93).
                node.X = (float)Math.Round(offsets[index].X * cos - offsets[index].Y * sin);
                node.Y = (float)Math.Round(offsets[index].X * sin + offsets[index].Y * cos);
                // Turns link numbers into ids with the same prefix, so link 5 in branch "d"
                // becomes "d5".
                node.Links = links[index].Select(link => id + link.ToString()).ToArray();
                list.Add(node);
            }
        }

        internal static void SetIcons()
        {
            Sprite search = StrongboxSprites.Get("search");
            Sprite rarity = StrongboxSprites.Get("rarity");
            Sprite loot = StrongboxSprites.Get("loot");
            Sprite defenders = StrongboxSprites.Get("defenders");
            // The cluster is unregistered before the shared node objects are changed, then
            // registered again once every icon is set.
            Atlas.Unregister(Id);
            foreach (Node node in Nodes)
            {
                // The central node gets its own sprite, and other nodes are picked by id prefix.
                // Any prefix other than s, t or l, which means the "d" branch, gets the defenders
                // sprite.
                node.Icon = node.Kind == NodeKind.Central ? StrongboxSprites.Get("start")
                    : node.Id[0] == 's' ? search
                    : node.Id[0] == 't' ? rarity
                    : node.Id[0] == 'l' ? loot
                    : defenders;
            }
            Register();
        }

        /// <summary>
        /// Built once during the type's static initialization, so the descriptions capture Journal
        /// values at that moment.
        /// </summary>
        private static readonly Node[] Nodes = Build();

        /// <summary>
        /// Leaving out difficulty gives false, and leaving out format passes null.
        /// </summary>
        internal static EffectDisplay Display(string key, string en, string ru, bool difficulty = false, Func<float, bool, string> format = null)
        {
            return new EffectDisplay { Key = key, English = en, Russian = ru, Difficulty = difficulty, Format = format };
        }
    }
}
