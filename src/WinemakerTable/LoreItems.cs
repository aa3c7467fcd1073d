/*
 * Registers two lore items, a recipe book and a craft note, and supplies the helpers that
 * recognise, create, read and recolour them. Register must run first: it builds the shared
 * materials, meshes and icons and fills the static fields that CreateBook, CreateNote and BookIcon
 * later read. Each item instance carries one custom-data entry, a recipe id or a note id, which is
 * resolved through Lore into a WineLore or LoreNote. Its variant follows from that entry: the wine
 * colour index for books, and the craft flag for notes. BookCover and NoteRibbon colour the placed
 * model of a single item from the same data.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using Winemaking.Core;
using Winemaking.Features.Fermentation;

namespace Winemaking.Features.WinemakerTable
{
    /// <summary>
    /// Items used to learn the winemaking system: recipe books, which teach the recipe of a wine,
    /// and craft notes.
    ///
    /// Both items are cloned from a vanilla mead base. Its model is removed and replaced by a cover,
    /// a page block or a scroll.
    /// </summary>
    internal static class LoreItems
    {
        /// <summary>
        /// Is compares an item's drop prefab name against these names, so they must match the
        /// prefab names given to Create.
        /// </summary>
        public const string BookPrefab = "Winemaking_RecipeBook";
        public const string NotePrefab = "Winemaking_RecipeNote";

        /// <summary>Own data of a book: the id of its recipe.</summary>
        public const string KeyRecipe = "winemaking.recipe";
        /// <summary>
        /// Custom-data key holding the note id, read back by NoteIdOf.
        /// </summary>
        public const string KeyNote = "winemaking.note";

        /// <summary>
        /// The description tokens are also what the tooltip patch searches for and replaces. The
        /// name tokens are the fallback test in Is when an item has no drop prefab.
        /// </summary>
        public const string BookName = "$winemaking_lore_book";
        public const string BookDesc = "$winemaking_lore_book_desc";
        public const string NoteName = "$winemaking_lore_note";
        public const string NoteDesc = "$winemaking_lore_note_desc";

        /// <summary>
        /// Null until Register runs, so CreateBook and CreateNote need Register to have been called
        /// first.
        /// </summary>
        private static CustomItem _book;
        private static CustomItem _note;
        /// <summary>
        /// Shared by every cover box and by the ribbon. SetIcons changes their colour for each
        /// render and then sets it back.
        /// </summary>
        private static Material _cover;
        private static Material _ribbon;
        /// <summary>
        /// Indexed by item variant, which for books is a wine colour index.
        /// </summary>
        private static Sprite[] _bookIcons;

        public static void Register()
        {
            // The mug material is the shader base. Without it, or on a headless server, there are
            // no textured materials, and Box then leaves the renderers without one. The clasp
            // still gets a tint whenever the source material exists.
            var src = WineItems.FindMaterial("Tankard", "mug");
            bool real = src != null && !Visuals.IsHeadless;
            var paper = real ? Textured(src, BookArt.Parchment.texture, Color.white, "winemaking_lore_paper") : null;
            _cover = real ? Textured(src, BookArt.LeatherLight.texture, CoverNeutral, "winemaking_lore_cover") : null;
            _ribbon = real ? Textured(src, BookArt.LeatherLight.texture, RibbonColors[0], "winemaking_lore_ribbon") : null;
            var clasp = src != null ? Visuals.Tinted(src, new Color(0.95f, 0.78f, 0.35f), "winemaking_lore_clasp") : null;

            // One variant per palette colour, so a book's variant can be its wine colour index.
            _book = Create(BookPrefab, BookName, BookDesc, 0.5f, ItemDrop.ItemData.ItemType.Consumable,
                           WineColor.Palette.Length);
            BuildBook(_book.ItemPrefab, paper, clasp);
            ItemManager.Instance.AddItem(_book);

            // Scrolls do not stack: a page of craft instructions is a page of craft instructions.
            _note = Create(NotePrefab, NoteName, NoteDesc, 0.1f, ItemDrop.ItemData.ItemType.Misc, RibbonColors.Length);
            // The paper material is shared by the roll, the sheet and the book's pages and plate.
            BuildScroll(_note.ItemPrefab, paper);
            ItemManager.Instance.AddItem(_note);

            // Runs after both items are built, because it renders their finished prefabs.
            SetIcons();
        }

        /// <summary>A copy of a mug material with its own albedo and tint.</summary>
        internal static Material Textured(Material src, Texture tex, Color tint, string name)
        {
            // Builds a new material from the source, so the mug's own material stays as it was.
            // The normal map is cleared so the mug's surface detail does not show through the new
            // texture. Each property is set only if the shader has it.
            var m = new Material(src) { name = name };
            if (m.HasProperty("_MainTex")) m.SetTexture("_MainTex", tex);
            if (m.HasProperty("_BumpMap")) m.SetTexture("_BumpMap", null);
            if (m.HasProperty("_Color")) m.SetColor("_Color", tint);
            return m;
        }

        private static CustomItem Create(string prefab, string name, string desc, float weight,
                                         ItemDrop.ItemData.ItemType type, int variants)
        {
            // Cloned from a mead base; its model is removed below.
            var item = new CustomItem(prefab, "MeadBaseHealthMinor", new ItemConfig
            {
                Name = name,
                Description = desc,
                StackSize = 1,
                Weight = weight
            });

            // The cloned mead keeps its own model as children, which would overlap the new meshes.
            var go = item.ItemPrefab;
            // Counts down because DestroyImmediate removes each child at once, and a forward index
            // would skip children.
            for (int i = go.transform.childCount - 1; i >= 0; i--)
                Object.DestroyImmediate(go.transform.GetChild(i).gameObject);

            // Overrides every mead value that would make the clone behave like a drink.
            var s = item.ItemDrop.m_itemData.m_shared;
            s.m_itemType = type;
            // Set here as well as in ItemConfig. EnforceStackSize sets it again later if something
            // else changes it.
            s.m_maxStackSize = 1;
            s.m_maxQuality = 1;
            s.m_weight = weight;
            s.m_teleportable = true;
            s.m_value = 0;
            // No vanilla use — ours runs in Player.ConsumeItem.
            s.m_consumeStatusEffect = null;
            // The food values are zeroed so the item grants no food, stamina or eitr.
            s.m_food = 0f;
            s.m_foodStamina = 0f;
            s.m_foodEitr = 0f;
            s.m_questItem = false;
            // Without this count the variant index could not select the per-colour icons.
            s.m_variants = variants;
            return item;
        }

        public static bool IsBook(ItemDrop.ItemData item) => Is(item, BookPrefab, BookName);
        public static bool IsNote(ItemDrop.ItemData item) => Is(item, NotePrefab, NoteName);
        public static bool IsLore(ItemDrop.ItemData item) => IsBook(item) || IsNote(item);

        /// <summary>
        /// The drop prefab name is the primary test. The shared name token decides only when no
        /// drop prefab is set.
        /// </summary>
        private static bool Is(ItemDrop.ItemData item, string prefab, string name)
        {
            if (item == null) return false;
            if (item.m_dropPrefab != null) return item.m_dropPrefab.name == prefab;
            return item.m_shared != null && item.m_shared.m_name == name;
        }

        public static string RecipeIdOf(ItemDrop.ItemData item)
        {
            // Returns null for non-books, for items without custom data and for books that lack
            // the key.
            if (!IsBook(item) || item.m_customData == null) return null;
            return item.m_customData.TryGetValue(KeyRecipe, out var id) ? id : null;
        }

        public static string NoteIdOf(ItemDrop.ItemData item)
        {
            if (!IsNote(item) || item.m_customData == null) return null;
            return item.m_customData.TryGetValue(KeyNote, out var id) ? id : null;
        }

        /// <summary>
        /// Resolves the stored recipe id through Lore. The id is null for anything that is not a
        /// book with a recipe key.
        /// </summary>
        public static WineLore BookWine(ItemDrop.ItemData item) => Lore.Wine(RecipeIdOf(item));

        public static LoreNote NoteOf(ItemDrop.ItemData item) => Lore.Note(NoteIdOf(item));

        /// <summary>
        /// The variant is the wine's colour index, so the icon matches the cover colour.
        /// </summary>
        public static ItemDrop.ItemData CreateBook(WineLore w)
            => New(_book, KeyRecipe, w.Id, WineColor.Index(w.Counts));

        public static ItemDrop.ItemData CreateNote(LoreNote n)
            => New(_note, KeyNote, n.Id, n.Craft ? 1 : 0);

        /// <summary>
        /// Prefers the prefab registered in ObjectDB so the drop prefab reference matches the game
        /// database. It falls back to the CustomItem prefab when ObjectDB is missing or has no
        /// entry.
        /// </summary>
        private static ItemDrop.ItemData New(CustomItem c, string key, string value, int variant)
        {
            var prefab = ObjectDB.instance != null
                ? ObjectDB.instance.GetItemPrefab(c.ItemPrefab.name) ?? c.ItemPrefab
                : c.ItemPrefab;
            var dropRef = prefab.GetComponent<ItemDrop>().m_itemData;
            var inst = dropRef.Clone();

            inst.m_dropPrefab = prefab;
            inst.m_stack = 1;
            inst.m_quality = 1;
            inst.m_variant = variant;
            inst.m_worldLevel = (byte)Game.m_worldLevel;
            // A new dictionary holds only the single key given, so instances never share custom
            // data.
            inst.m_customData = new Dictionary<string, string> { [key] = value };
            return inst;
        }

        /// <summary>
        /// Returns -1 when no wine resolves, which BookCover and FixVariant treat as unknown.
        /// </summary>
        public static int CoverColor(ItemDrop.ItemData item)
        {
            var w = BookWine(item);
            return w == null ? -1 : WineColor.Index(w.Counts);
        }

        /// <summary>
        /// Recomputes the variant from the item's data after loading. For example, a craft note
        /// saved with variant 0 becomes 1. A want of -1 means the data did not resolve, and the
        /// stored variant is then left unchanged.
        /// </summary>
        internal static void FixVariant(ItemDrop.ItemData item)
        {
            var n = NoteOf(item);
            int want = IsBook(item) ? CoverColor(item) : n != null ? (n.Craft ? 1 : 0) : -1;
            if (want >= 0 && item.m_variant != want) item.m_variant = want;
        }

        // --- Meshes ---

        /// <summary>A closed book.</summary>
        private static void BuildBook(GameObject go, Material paper, Material clasp)
        {
            // The scale of 1.2 applies to every box and to the collider below.
            var attach = Attach(go, 1.2f);
            var box = PrimitiveMesh(PrimitiveType.Cube);

            // The back cover spans y 0 to 0.008 and the front cover y 0.036 to 0.044. The pages at
            // 0.022 ± 0.014 fill the gap exactly. The spine at x -0.096 ± 0.004 ends flush with
            // the covers' half-width of 0.1.
            var back = Box(attach, "cover_back", box, _cover,
                new Vector3(0f, 0.004f, 0f), new Vector3(0.200f, 0.008f, 0.270f));
            var front = Box(attach, "cover_front", box, _cover,
                new Vector3(0f, 0.040f, 0f), new Vector3(0.200f, 0.008f, 0.270f));
            var spine = Box(attach, "cover_spine", box, _cover,
                new Vector3(-0.096f, 0.022f, 0f), new Vector3(0.008f, 0.044f, 0.270f));
            Box(attach, "pages", box, paper,
                new Vector3(0.006f, 0.022f, 0f), new Vector3(0.180f, 0.028f, 0.254f));
            // Sits on the edge opposite the spine, with its outer face at x 0.104, just past the
            // covers.
            Box(attach, "clasp", box, clasp,
                new Vector3(0.098f, 0.022f, 0f), new Vector3(0.012f, 0.0242f, 0.035f));

            // A label plate and an emblem on the front cover.
            Box(attach, "plate", box, paper,
                new Vector3(0.010f, 0.0455f, 0.070f), new Vector3(0.110f, 0.003f, 0.050f));
            var emblem = Box(attach, "emblem", box, clasp,
                new Vector3(0.010f, 0.0455f, -0.030f), new Vector3(0.045f, 0.003f, 0.045f));
            // Turning the square 45° about Y shows it as a diamond.
            emblem.transform.localRotation = Quaternion.Euler(0f, 45f, 0f);

            // All three cover parts get a BookCover, but only the front gets an ItemStyle.
            // ItemStyleSetup reaches the siblings through their shared parent.
            foreach (var c in new[] { back, front, spine })
                c.AddComponent<BookCover>();
            front.AddComponent<ItemStyle>();

            // Centre 0.022 and height 0.044 cover y 0 to 0.044, the full closed book.
            var col = attach.AddComponent<BoxCollider>();
            col.center = new Vector3(0f, 0.022f, 0f);
            col.size = new Vector3(0.200f, 0.044f, 0.270f);
        }

        /// <summary>A rolled scroll with a sheet hanging from it, tied by a ribbon.</summary>
        private static void BuildScroll(GameObject go, Material paper)
        {
            var attach = Attach(go, 1.3f);
            var box = PrimitiveMesh(PrimitiveType.Cube);
            var cyl = PrimitiveMesh(PrimitiveType.Cylinder);

            // Unity's cylinder is 2 units tall along Y with a diameter of 1. This gives a roll
            // 0.21 long and 0.048 across, and the Z rotation lays its axis along X.
            var roll = Box(attach, "roll", cyl, paper,
                new Vector3(0f, 0.024f, 0f), new Vector3(0.048f, 0.105f, 0.048f));
            roll.transform.localRotation = Quaternion.Euler(0f, 0f, 90f);
            // Centred at z 0.094 ± 0.07, the sheet spans z 0.024 to 0.164, hanging out in front of
            // the roll.
            Box(attach, "sheet", box, paper,
                new Vector3(0f, 0.002f, 0.094f), new Vector3(0.1932f, 0.003f, 0.140f));
            // A diameter of 0.0516 is slightly larger than the roll's 0.048, so the ribbon band
            // shows around it. It is 0.016 long and sits at x 0.02.
            var ribbon = Box(attach, "ribbon", cyl, _ribbon,
                new Vector3(0.020f, 0.024f, 0f), new Vector3(0.0516f, 0.008f, 0.0516f));
            ribbon.transform.localRotation = Quaternion.Euler(0f, 0f, 90f);
            ribbon.AddComponent<ItemStyle>();
            ribbon.AddComponent<NoteRibbon>();

            // The collider covers x ± 0.105, matching the roll length, and z from -0.025 to 0.165,
            // roll plus sheet.
            var col = attach.AddComponent<BoxCollider>();
            col.center = new Vector3(0f, 0.024f, 0.07f);
            col.size = new Vector3(0.2100f, 0.048f, 0.1900f);
        }

        private static GameObject Attach(GameObject go, float scale)
        {
            // Copies the item's layer so the added meshes render and collide like the rest of the
            // item.
            var attach = new GameObject("attach") { layer = go.layer };
            attach.transform.SetParent(go.transform, false);
            attach.transform.localScale = Vector3.one * scale;
            return attach;
        }

        private static GameObject Box(GameObject parent, string name, Mesh mesh, Material mat,
                                      Vector3 pos, Vector3 size)
        {
            var go = new GameObject(name) { layer = parent.layer };
            go.transform.SetParent(parent.transform, false);
            go.transform.localPosition = pos;
            go.transform.localScale = size;
            // Every box built from the same primitive shares one mesh. Shape comes from localScale
            // alone.
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            var mr = go.AddComponent<MeshRenderer>();
            if (mat != null) mr.sharedMaterial = mat;
            return go;
        }

        private static Mesh PrimitiveMesh(PrimitiveType type)
        {
            // The temporary primitive exists only to obtain the built-in mesh. Only the object is
            // destroyed, and the returned mesh stays in use.
            var tmp = GameObject.CreatePrimitive(type);
            var m = tmp.GetComponent<MeshFilter>().sharedMesh;
            Object.DestroyImmediate(tmp);
            return m;
        }

        // --- Icons ---

        private static void SetIcons()
        {
            // The arrays are sized before the headless check so both items always get full icon
            // arrays. Fill supplies any missing sprites.
            var books = new Sprite[WineColor.Palette.Length];
            var notes = new Sprite[RibbonColors.Length];
            if (!Visuals.IsHeadless && _cover != null)
            {
                for (int i = 0; i < books.Length; i++)
                {
                    // Colours the shared cover material and then renders the prefab, so the sprite
                    // at index i shows palette colour i. The colour is reset afterwards so the
                    // prefab itself stays neutral.
                    _cover.color = Cover(WineColor.Palette[i]);
                    books[i] = Render(_book.ItemPrefab, UnityEngine.Quaternion.Euler(55f, 20f, 15f));
                }
                _cover.color = CoverNeutral;
                for (int i = 0; i < notes.Length; i++)
                {
                    // Ribbon colour i gives icon i, matching the note variants 0 and 1.
                    _ribbon.color = RibbonColors[i];
                    notes[i] = Render(_note.ItemPrefab, UnityEngine.Quaternion.Euler(55f, 20f, 15f));
                }
                _ribbon.color = RibbonColors[0];
            }
            Fill(books, _book);
            Fill(notes, _note);
            _bookIcons = books;
            // Stored in both places: BookIcon reads the field, and the game reads m_icons by
            // variant.
            _book.ItemDrop.m_itemData.m_shared.m_icons = books;
            _note.ItemDrop.m_itemData.m_shared.m_icons = notes;
        }

        /// <summary>The icon of a book: one per wine colour; any other variant gets the icon at
        /// index 10.</summary>
        public static Sprite BookIcon(int variant)
        {
            // Returns null before SetIcons has run. Any variant outside the array, including -1,
            // falls back to the neutral colour's icon.
            if (_bookIcons == null || _bookIcons.Length == 0) return null;
            return _bookIcons[variant >= 0 && variant < _bookIcons.Length
                ? variant
                : WineColor.Neutral];
        }

        /// <summary>
        /// Darkens a wine colour 35% toward brown. For example, red (1, 0, 0) becomes about (0.74,
        /// 0.06, 0.04).
        /// </summary>
        public static Color Cover(Color wine) => Color.Lerp(wine, new Color(0.25f, 0.16f, 0.1f), 0.35f);

        internal static readonly Color CoverNeutral = new Color(0.45f, 0.3f, 0.2f);
        /// <summary>
        /// Index 0 is for plain notes and index 1 for craft notes. CreateNote, FixVariant and
        /// NoteRibbon all use this order.
        /// </summary>
        internal static readonly Color[] RibbonColors = { new Color(0.55f, 0.10f, 0.14f), new Color(0.22f, 0.42f, 0.18f) };

        private static Sprite Render(GameObject prefab, UnityEngine.Quaternion rotation)
        {
            // Caching is off, because the prefab is the same for every colour and a cached sprite
            // would repeat the first one.
            return RenderManager.Instance.Render(new RenderManager.RenderRequest(prefab)
            {
                Rotation = rotation,
                Width = 128,
                Height = 128,
                UseCache = false
            });
        }

        /// <summary>
        /// Each empty slot takes the first non-null sprite in the array, or else the cloned base
        /// item's first icon. On a headless server every slot gets that base icon.
        /// </summary>
        private static void Fill(Sprite[] icons, CustomItem item)
        {
            var src = item.ItemDrop.m_itemData.m_shared.m_icons;
            var fallback = src != null && src.Length > 0 ? src[0] : null;
            for (int i = 0; i < icons.Length; i++)
                icons[i] = icons[i] != null ? icons[i] : System.Linq.Enumerable.FirstOrDefault(icons, s => s != null) ?? fallback;
        }

        /// <summary>Resets the stack size of both items to one if something else changed it.</summary>
        internal static void EnforceStackSize()
        {
            foreach (var prefab in new[] { BookPrefab, NotePrefab })
            {
                // The null-conditional chain skips any prefab that ObjectDB does not contain.
                var shared = ObjectDB.instance?.GetItemPrefab(prefab)?.GetComponent<ItemDrop>()?.m_itemData.m_shared;
                if (shared != null && shared.m_maxStackSize != 1)
                {
                    WinemakingPlugin.Log.LogWarning("lore: stack size of " + prefab + " was changed (by another mod?) — reset to 1");
                    shared.m_maxStackSize = 1;
                }
            }
        }
    }

    /// <summary>
    /// Colours a book's cover by the wine of its recipe; without an item the style picks the colour.
    /// </summary>
    internal sealed class BookCover : MonoBehaviour
    {
        private static readonly int ColorId = Shader.PropertyToID("_Color");

        public void Apply(int style)
        {
            // Returns early on a headless server or when the game's MaterialMan is absent.
            if (Visuals.IsHeadless || MaterialMan.instance == null) return;

            var item = GetComponentInParent<ItemDrop>();
            // When the cover sits on a dropped or held item, that item's wine decides the colour.
            // Otherwise the style index is used.
            int index = item != null ? LoreItems.CoverColor(item.m_itemData) : style;
            // Any index outside the palette, including the -1 for an unresolved recipe, gives the
            // neutral cover.
            var c = index >= 0 && index < WineColor.Palette.Length
                ? LoreItems.Cover(WineColor.Palette[index])
                : LoreItems.CoverNeutral;
            // Sets the colour on this object through MaterialMan instead of changing the shared
            // _cover material, so each book can differ.
            MaterialMan.instance.SetValue(gameObject, ColorId, c);
        }
    }

    /// <summary>Colours a note's ribbon: one colour for craft notes, another for the rest.</summary>
    internal sealed class NoteRibbon : MonoBehaviour
    {
        private static readonly int ColorId = Shader.PropertyToID("_Color");

        public void Apply(int style)
        {
            if (Visuals.IsHeadless || MaterialMan.instance == null) return;

            var item = GetComponentInParent<ItemDrop>();
            var note = item != null ? LoreItems.NoteOf(item.m_itemData) : null;
            // Without note data the style is clamped to 0 or 1 so it can index RibbonColors. For
            // example, a style of 5 picks the craft colour.
            int index = note != null ? (note.Craft ? 1 : 0) : UnityEngine.Mathf.Clamp(style, 0, 1);
            MaterialMan.instance.SetValue(gameObject, ColorId, LoreItems.RibbonColors[index]);
        }
    }
}
