/*
 * The arms registry: /arms typed by players and run through the dispatcher, the world save and the
 * client mirror, the use of arms in crafting and tooltips, and the registry's own rules.
 */
using System.Linq;
using System.Text;
using StandIn;
using SyriRex;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Xunit;
using static ZalmeNo.Tests.TestGame;

namespace ZalmeNo.Tests;

public class ArmsTests
{
    /// <summary>
    /// Puts a banner stack that carries design d into the player's active hotbar slot, where every
    /// /arms subcommand reads the design it acts on.
    /// </summary>
    static void Hold(StandInGame game, GamePlayer p, BannerDesign d) => p.ActiveHotbarSlot.Itemstack = Banner(game, d);

    // The answer must be the lang text of key (and the key must be in the lang file).
    static void Answers(StandInGame game, GamePlayer p, string line, bool ok, string key, params object[] args)
    {
        var r = game.RunCommand(p, line);
        Assert.NotEqual(key, Lang.Get(key));
        // Status and message are compared as one tuple, so a failure shows both, and ok picks
        // Success or Error; the expected message is the lang text filled with args.
        Assert.Equal((ok ? EnumCommandStatus.Success : EnumCommandStatus.Error, Lang.Get(key, args)), (r.Status, r.StatusMessage));
    }

    /// <summary>
    /// Builds the expected text of one record as info and list show it; the trusted part is
    /// appended only when a name is given, so Line(rec, "Bob") ends with the arms-line-trusted text
    /// for "Bob".
    /// </summary>
    static string Line(ArmsRecord r, string trusted = null)
        => Lang.Get("zalmeno:arms-line", r.Name, r.OwnerName, r.Date) + (trusted == null ? "" : Lang.Get("zalmeno:arms-line-trusted", trusted));

    [Fact]
    public void CommandsAnswerTwoPlayersByTheRules()
    {
        using var game = TestGame.Boot();
        var ann = game.Join("uid-ann", "Ann");
        var bob = game.Join("uid-bob", "Bob", admin: true);
        Hold(game, ann, Lion("blue"));
        Hold(game, bob, Lion("blue"));

        // The typed name "   Red <Lion>  " is stored as "Red Lion": outer spaces are dropped, the
        // angle brackets are removed and the inner space stays.
        Answers(game, ann, "/arms register   Red <Lion>  ", true, "zalmeno:arms-registered", "Red Lion");
        // /gerb reaches the same command; Bob holds the same design, so even as an admin he gets
        // the taken error naming Ann and her arms.
        Answers(game, bob, "/gerb register Mine", false, "zalmeno:arms-err-taken", "Ann", "Red Lion");
        // The lower-case "bob" still finds Bob, and the answer uses his name as it is spelled.
        Answers(game, ann, "/arms trust bob", true, "zalmeno:arms-trusted", "Bob");
        // Single proves Bob's failed register added no record.
        var rec = ArmsRegistry.Server.Records.Values.Single();
        Assert.Equal(Line(rec, "Bob"), game.RunCommand(bob, "/gerb info").StatusMessage);
        Assert.Equal(EnumCommandStatus.Error, game.RunCommand(ann, "/arms remove 1").Status);   // needs controlserver
        // Without "all", list shows only the caller's own records, and Bob owns none; "list all"
        // numbers every record from 1.
        Answers(game, bob, "/arms list", true, "zalmeno:arms-list-empty");
        Assert.Equal("1. " + Line(rec, "Bob"), game.RunCommand(bob, "/arms list all").StatusMessage);
        Answers(game, ann, "/arms untrust Bob", true, "zalmeno:arms-untrusted", "Bob");
        // An admin removes by the number shown in "list all", and the answer names both the arms
        // and the owner.
        Answers(game, bob, "/arms remove 1", true, "zalmeno:arms-removed", "Red Lion", "Ann");
        // Once the record is gone, info on the held design reports it as free.
        Answers(game, ann, "/arms info", true, "zalmeno:arms-info-free");
    }

    [Fact]
    public void ChangesAreSavedReloadedAndMirroredOnTheClient()
    {
        // Not under using, because the game is disposed by hand and its DataFolder is read again
        // afterwards.
        var game = TestGame.Boot();
        var ann = game.Join("uid-ann", "Ann");          // this process's client is Ann's
        var bob = game.Join("uid-bob", "Bob", admin: true);
        var lion = Lion("red");
        Hold(game, bob, lion);
        Answers(game, bob, "/arms register Bob's Lion", true, "zalmeno:arms-registered", "Bob's Lion");
        var line = Lang.Get("zalmeno:arms-of", "Bob's Lion", "Bob");
        // InfoLine reads the client mirror, so this shows that Bob's registration reached the
        // client.
        Assert.Equal(line, ArmsRegistry.InfoLine(game.Client, lion));
        // The client's player is Ann, who is neither the owner nor trusted, so the design counts
        // as foreign to her.
        Assert.NotNull(ArmsRegistry.Foreign(game.Client, lion, game.Client.World.Player));
        Assert.Single(ArmsRegistry.FromJson(bob.Inbox.OfType<ArmsSyncPacket>().Last().Json).Records);  // Bob's own client too
        Assert.Contains("Bob's Lion", Encoding.UTF8.GetString(game.SaveGame.GetData(ArmsRegistry.DataKey)));   // stored at once
        // Save and Dispose come before the second boot reads the same data folder.
        game.Save();
        game.Dispose();

        using var again = TestGame.Boot(game.DataFolder);
        Assert.Equal("Bob", ArmsRegistry.Server.Records.Values.Single().OwnerName);
        // After the reboot, the client mirror stays empty until a player joins.
        Assert.Null(ArmsRegistry.InfoLine(again.Client, lion));
        var bob2 = again.Join("uid-bob", "Bob", admin: true);
        Assert.Equal(line, ArmsRegistry.InfoLine(again.Client, lion));   // the whole registry on join
        Hold(again, bob2, lion);
        Answers(again, bob2, "/arms trust Ann", true, "zalmeno:arms-trusted", "Ann");   // Ann is offline: her last known name
        // Trusted is keyed by player uid, so an offline player is stored under her uid and the
        // change is mirrored to the client.
        Assert.Contains("uid-ann", ArmsRegistry.Client.Records.Values.Single().Trusted.Keys);
    }

    [Fact]
    public void CraftingStripsForeignArmsAndTooltipsNameTheOwner()
    {
        using var game = TestGame.Boot();
        var ann = game.Join("uid-ann", "Ann");
        var bob = game.Join("uid-bob", "Bob");
        var lion = Lion("green");
        Hold(game, bob, lion);
        Answers(game, bob, "/arms register Green Lion", true, "zalmeno:arms-registered", "Green Lion");

        // A banner, a back standard and a shield with the lions arranged "three", which a shield
        // shows as one: the owner keeps the arms, Ann's copy is blank, with a notice.
        var three = Lion("green");
        three.Arrangement = "three";
        // Three results are crafted from the same design: a banner, a back standard, and a shield
        // whose lions use the "three" arrangement.
        foreach (var made in new[] { Banner(game, lion), Stack(game, "zalmeno:backstandard", 1, lion), Stack(game, "zalmeno:shield-north", 1, three) })
        {
            // The owner's crafted copy keeps the design, while Ann's copy comes out without one.
            Assert.True(BannerDesign.HasDesign(game.Craft(bob, made)));
            Assert.False(BannerDesign.HasDesign(game.Craft(ann, made)));
        }
        // Each notice pairs this id with the deny text of the single record; game.Client belongs
        // to Ann, so her three crafts show three notices.
        var notice = ("zalmeno-armsforeign", ArmsRegistry.DenyText(ArmsRegistry.Client.Records.Values.Single()));
        Assert.Equal(new[] { notice, notice, notice }, game.Client.Notices);

        // The client's tooltips of a banner and of a back standard, from the mirror.
        foreach (var held in new[] { new ItemStack(game.Client.World.Blocks[Banner(game, null).Block.Id]),
                                     new ItemStack(game.Client.World.GetItem(new AssetLocation("zalmeno:backstandard"))) })
        {
            lion.ToStack(held);
            var dsc = new StringBuilder();
            // GetHeldItemInfo appends the tooltip lines to dsc, and the arms line there comes from
            // the client mirror.
            held.Collectible.GetHeldItemInfo(new ItemSlot(null) { Itemstack = held }, dsc, game.Client.World, false);
            Assert.Contains(Lang.Get("zalmeno:arms-of", "Green Lion", "Bob"), dsc.ToString());
        }
    }

    [Fact]
    public void CommandErrorsAnswerWithTheirLangTexts()
    {
        using var game = TestGame.Boot();
        var ann = game.Join("uid-ann", "Ann");
        var bob = game.Join("uid-bob", "Bob");
        var cid = game.Join("uid-cid", "Cid", admin: true);
        // With an empty hand, each subcommand fails with the hand error before any other check.
        foreach (var cmd in new[] { "register X", "unregister", "trust Bob", "info" })
            Answers(game, ann, "/arms " + cmd, false, "zalmeno:arms-err-hand");
        Hold(game, ann, new BannerDesign());                    // a design, but a plain field
        Answers(game, ann, "/arms register X", false, "zalmeno:arms-err-plain");
        Answers(game, ann, "/arms unregister", false, "zalmeno:arms-err-none");
        Answers(game, ann, "/arms trust Bob", false, "zalmeno:arms-err-none");

        Hold(game, ann, Lion("blue"));
        // "<>" cleans to an empty name and is refused, although three designs are still free to
        // register.
        Answers(game, ann, "/arms register <>", false, "zalmeno:arms-err-name");
        // Three designs that differ only in field colour, each registered by Ann.
        foreach (var field in new[] { "blue", "red", "green" })
        {
            Hold(game, ann, Lion(field));
            Answers(game, ann, "/arms register A " + field, true, "zalmeno:arms-registered", "A " + field);
        }
        Hold(game, ann, Lion("black"));
        // The fourth design fails, and the error text carries MaxPerPlayer.
        Answers(game, ann, "/arms register Fourth", false, "zalmeno:arms-err-limit", ArmsRegistry.MaxPerPlayer);
        Hold(game, bob, Lion("blue"));
        // Bob holds Ann's blue design, so he may neither unregister it nor change its trust.
        Answers(game, bob, "/arms unregister", false, "zalmeno:arms-err-notyours");
        Answers(game, bob, "/arms trust Bob", false, "zalmeno:arms-err-notyours");
        Hold(game, ann, Lion("blue"));
        // An unknown player name is echoed back in the error.
        Answers(game, ann, "/arms trust Nobody", false, "zalmeno:arms-err-noplayer", "Nobody");

        // Numbers follow the full list (Ann's three, then Bob's, then Cid's), also for one's own.
        Hold(game, bob, Lion("silver"));
        game.RunCommand(bob, "/arms register Bobs");
        Hold(game, cid, Lion("black"));
        game.RunCommand(cid, "/arms register Cids");
        // The expected full order is by owner name, then by arms name.
        var full = ArmsRegistry.Server.Records.Values.OrderBy(r => r.OwnerName).ThenBy(r => r.Name).ToList();
        // Bob's one record comes fourth, after Ann's three, and keeps that number in his own view
        // of "list all".
        Assert.Equal("4. " + Line(full[3]), game.RunCommand(bob, "/arms list all").StatusMessage);
        // Ann's three, Bob's one and Cid's one make five lines.
        Assert.Equal(5, game.RunCommand(cid, "/arms list all").StatusMessage.Split('\n').Length);
        // Only numbers 1 to 5 are valid here; 6 and 0 both give the none error.
        Answers(game, cid, "/arms remove 6", false, "zalmeno:arms-err-none");
        Answers(game, cid, "/arms remove 0", false, "zalmeno:arms-err-none");
        Hold(game, cid, Lion("blue"));
        // Cid is an admin, so he can unregister Ann's blue arms.
        Answers(game, cid, "/arms unregister", true, "zalmeno:arms-unregistered");   // an admin frees anyone's
    }

    [Fact]
    public void RegistryRulesForRegisterAndTrust()
    {
        // A bare registry with no game behind it; the arguments below are the design, the caller's
        // uid and name, the arms name, and a flag.
        var reg = new ArmsRegistry();
        // A plain field is rejected even though the name "<>" would fail too, so the plain check
        // comes first.
        Assert.Equal("zalmeno:arms-err-plain", reg.Register(new BannerDesign(), "a", "A", "<>", false, out _));
        // " Lion\n<Red> " becomes "LionRed": the newline is dropped with no space left in its
        // place, and the brackets and outer spaces are removed as well.
        Assert.Null(reg.Register(Lion("blue"), "a", "A", " Lion\n<Red> ", false, out var rec));
        Assert.Equal("LionRed", rec.Name);
        Assert.Null(reg.Register(Lion("red"), "a", "A", "Two", false, out _));
        Assert.Null(reg.Register(Lion("green"), "a", "A", "Three", false, out _));
        Assert.Null(reg.Trust(rec.Print, "a", false, "b", "B", true));
        // Trusting the owner succeeds, but, as the count of 1 below shows, it adds no entry.
        Assert.Null(reg.Trust(rec.Print, "a", false, "a", "A", true));           // the owner needs no trust
        // Registering a design one already owns renames it and updates the owner name, even when
        // three records are held.
        Assert.Null(reg.Register(Lion("blue"), "a", "A2", "Renamed", false, out _));   // own: a rename, past the limit
        Assert.Equal(("Renamed", "A2", 1), (rec.Name, rec.OwnerName, rec.Trusted.Count));
        Assert.Equal("zalmeno:arms-err-limit", reg.Register(Lion("black"), "a", "A", "Four", false, out _));
        // The same fourth design passes when the last flag is set.
        Assert.Null(reg.Register(Lion("black"), "a", "A", "Four", true, out _));
        // CleanName cuts a 50-character name down to MaxName.
        Assert.Equal(new string('x', ArmsRegistry.MaxName), ArmsRegistry.CleanName(new string('x', 50)));

        Assert.True(ArmsRegistry.MayUse(rec, "b", false));
        Assert.Null(reg.Trust(rec.Print, "a", false, "never", "N", false));      // untrusting a stranger is no error
        // The trust list is filled up to MaxTrusted, so the next new name is refused.
        for (int i = rec.Trusted.Count; i < ArmsRegistry.MaxTrusted; i++) reg.Trust(rec.Print, "a", false, "t" + i, "T", true);
        Assert.Equal("zalmeno:arms-err-trustfull", reg.Trust(rec.Print, "a", false, "late", "L", true));
        // Trusting a name that is already trusted still works when the list is full, here by the
        // admin "z", and it refreshes the stored name.
        Assert.Null(reg.Trust(rec.Print, "z", true, "b", "B again", true));       // already trusted, by an admin
        Assert.Equal("B again", rec.Trusted["b"]);
        Assert.Null(reg.Trust(rec.Print, "a", false, "b", null, false));
        // Foreign is null for an admin, returns the record for b once b is untrusted, and also
        // returns it for a null uid.
        Assert.Null(reg.Foreign(Lion("blue"), "z", true));
        Assert.Same(rec, reg.Foreign(Lion("blue"), "b", false));
        Assert.Same(rec, reg.Foreign(Lion("blue"), null, false));
        Assert.Null(reg.Unregister(rec.Print, "z", true));
        // After the admin's unregister, the owner finds no record.
        Assert.Equal("zalmeno:arms-err-none", reg.Unregister(rec.Print, "a", false));
    }

    [Fact]
    public void FromJsonKeepsOnlyWholeRecordsAndCleansNames()
    {
        // p1 has markup and a newline in its name and a null Trusted; the second record has no
        // OwnerUid, the third has no Print, and p3's name cleans to nothing.
        var json = "[{\"Print\":\"p1\",\"OwnerUid\":\"a\",\"Name\":\"<b>\\nBold\",\"Trusted\":null},"
                 + "{\"Print\":\"p2\",\"Name\":\"no owner\"},{\"OwnerUid\":\"a\",\"Name\":\"no print\"},"
                 + "{\"Print\":\"p3\",\"OwnerUid\":\"c\",\"Name\":\"<>\"}]";
        var reg = ArmsRegistry.FromJson(json);
        // Only records that have both a Print and an OwnerUid are kept.
        Assert.Equal(new[] { "p1", "p3" }, reg.Records.Keys.OrderBy(k => k));
        // Names are cleaned as on register, and a name that cleans to empty becomes "?" instead of
        // being refused.
        Assert.Equal(("bBold", "?"), (reg.Records["p1"].Name, reg.Records["p3"].Name));
        // A null Trusted is read as an empty collection.
        Assert.Empty(reg.Records["p1"].Trusted);
        // The JSON text "null" gives an empty registry.
        Assert.Empty(ArmsRegistry.FromJson("null").Records);
    }
}
