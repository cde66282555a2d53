/*
 * Keeps the registry of claimed banner designs, keyed by design fingerprint, with each record's
 * owner and the players it is shared with. ArmsRegistry holds the rules for lookup, permission,
 * registering, releasing, trusting and the JSON round-trip. It also holds two static instances: an
 * authoritative one on the server and a mirror on the client, and For picks between them by side.
 * ArmsRegistrySystem loads the server instance when the save game loads, writes it on world save,
 * and sends the whole registry as JSON to each joining player. The /arms chat commands act on the
 * banner in the active hotbar slot, and every successful change goes through Changed, which saves
 * and then broadcasts the full registry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using ProtoBuf;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.Server;

namespace SyriRex;

/// <summary>Один зарегистрированный рисунок: кто, когда, кому разрешил.</summary>
public class ArmsRecord
{
    /// <summary>
    /// Print is the design fingerprint and also this record's key in Records; OwnerUid alone
    /// decides ownership, while OwnerName and Name are display text; Date is the server's local
    /// registration day as yyyy-MM-dd.
    /// </summary>
    public string Print, OwnerUid, OwnerName, Name, Date;
    /// <summary>
    /// Keyed by player UID, with the player's name at the time of trusting as the value; permission
    /// checks read only the keys, and the names are only shown by Line.
    /// </summary>
    public Dictionary<string, string> Trusted = new();
}

/// <summary>
/// Гербовник: зарегистрированные гербы, их владельцы и те, кому они доверены.
/// На сервере — главный; на клиенте — зеркало, чтобы подсказать кузнецу заранее.
/// </summary>
public class ArmsRegistry
{
    /// <summary>
    /// One string serves as the save-game data key and, through ArmsRegistrySystem.Channel, as the
    /// network channel name.
    /// </summary>
    public const string DataKey = "syrirex-arms";
    /// <summary>
    /// Applies to non-admins only; see the counting loop in Register.
    /// </summary>
    public const int MaxPerPlayer = 3;
    public const int MaxName = 40;
    public const int MaxTrusted = 24;

    /// <summary>
    /// Set in StartServerSide, Load, StartClientSide and the packet handler, and cleared in
    /// Dispose; null before start or after dispose, which is why the static helpers go through
    /// For(...)?.
    /// </summary>
    public static ArmsRegistry Server, Client;

    /// <summary>
    /// For entries added by Register and FromJson, Records[fp].Print equals fp.
    /// </summary>
    public Dictionary<string, ArmsRecord> Records = new();

    /// <summary>
    /// The server side returns Server, any other non-null api returns Client, and a null api
    /// returns null, so the static helpers yield null when there is nothing to ask.
    /// </summary>
    public static ArmsRegistry For(ICoreAPI api)
        => api is { Side: EnumAppSide.Server } ? Server : api != null ? Client : null;

    // ====================== чистое дело реестра ======================

    public ArmsRecord Find(BannerDesign d)
        => d?.Fingerprint is { } fp && Records.TryGetValue(fp, out var r) ? r : null;

    /// <summary>Можно ли этому дизайну служить: он не записан, чужой записи нет или она за этим человеком.</summary>
    public static bool MayUse(ArmsRecord r, string uid, bool admin)
        => r == null || admin || (uid != null && (r.OwnerUid == uid || r.Trusted.ContainsKey(uid)));

    /// <summary>Чужая запись на дизайн, какой не отдают этому человеку; иначе null.</summary>
    public ArmsRecord Foreign(BannerDesign d, string uid, bool admin)
        => MayUse(Find(d), uid, admin) ? null : Find(d);

    // Одна проверка на всех: подсказка и отрез при крафте идут через MayUse.
    public static bool IsAdmin(IPlayer p) => p != null && p.HasPrivilege(Privilege.controlserver);
    /// <summary>Та же чистая дорожка, только сам человек; человек не от нас — неадмин.</summary>
    public static ArmsRecord Foreign(ICoreAPI api, BannerDesign d, IPlayer player)
        => For(api)?.Foreign(d, player?.PlayerUID, IsAdmin(player));
    public static string DenyText(ArmsRecord r) => Lang.Get("zalmeno:arms-foreign", r.OwnerName, r.Name);
    /// <summary>Чей это герб, иначе null.</summary>
    public static string InfoLine(ICoreAPI api, BannerDesign d)
        => For(api)?.Find(d) is { } r ? Lang.Get("zalmeno:arms-of", r.Name, r.OwnerName) : null;

    /// <summary>
    /// Ответ «не отдаю» на образец с чужим гербом; иначе null.
    /// </summary>
    public static string DenySample(ICoreAPI api, ItemStack sample, IPlayer player)
        => BannerDesign.HasDesign(sample) && Foreign(api, BannerDesign.FromStack(sample), player) is { } r
            ? DenyText(r)
            : null;

    /// <summary>
    /// Имя в герб: одна строка, без переносов, без управляющих символов и угловых скобок.
    /// Пробелы с краёв снимаются, чтобы «Имя» и «Имя » не стали двумя разными записями.
    /// Не осталось имени — null, и вызывающий просит его назвать.
    /// </summary>
    public static string CleanName(string s)
    {
        if (string.IsNullOrWhiteSpace(s)) return null;
        var sb = new System.Text.StringBuilder();
        // Worked example: "  Lion <Red>  " trims to "Lion <Red>", loses both brackets to become
        // "Lion Red", fits under MaxName and is returned.
        foreach (var c in s.Trim())
            // и Unicode-разделители строк \u2028 и \u2029 — как \n
            if (!char.IsControl(c) && c != '<' && c != '>' && c != '\u2028' && c != '\u2029') sb.Append(c);
        s = sb.ToString().Trim();
        // Trimming after the cut removes a space left at the cut point, so a 45-character input
        // can come back shorter than 40.
        if (s.Length > MaxName) s = s[..MaxName].Trim();
        // An input made only of stripped characters, such as "<>", ends up empty and yields null.
        return s.Length == 0 ? null : s;
    }

    /// <summary>
    /// Закрепить дизайн за человеком.
    /// Сбой — ключ языка; успех — null и запись в <paramref name="rec"/>.
    /// </summary>
    public string Register(BannerDesign d, string uid, string playerName, string name, bool admin, out ArmsRecord rec)
    {
        rec = null;
        // A design without a fingerprint is rejected first, so a plain banner reports
        // arms-err-plain even when the name is also bad.
        if (d?.Fingerprint is not { } fp) return "zalmeno:arms-err-plain";
        if ((name = CleanName(name)) == null) return "zalmeno:arms-err-name";
        if (Records.TryGetValue(fp, out var r))
        {
            // The same fingerprint owned by someone else fails even for admins; rec is set to the
            // existing record so the caller can name its owner in the message.
            if (r.OwnerUid != uid) { rec = r; return "zalmeno:arms-err-taken"; }
            // Re-registering one's own design only renames it and refreshes the owner name; it
            // keeps Trusted and Date and skips the limit check.
            r.Name = name; r.OwnerName = playerName ?? r.OwnerName;
            rec = r; return null;
        }
        if (!admin)
        {
            // Worked example with MaxPerPlayer 3: an owner of two records counts to 2 and may add
            // a third, while an owner of three reaches ++mine == 3 and gets arms-err-limit.
            var mine = 0;
            foreach (var x in Records.Values)
                if (x.OwnerUid == uid && ++mine >= MaxPerPlayer) return "zalmeno:arms-err-limit";
        }
        // Date is taken from the server's local clock.
        Records[fp] = rec = new ArmsRecord
        {
            Print = fp, OwnerUid = uid, OwnerName = playerName, Name = name,
            Date = DateTime.Now.ToString("yyyy-MM-dd"),
        };
        return null;
    }

    public string Unregister(string print, string uid, bool admin)
    {
        // Admins may release any record, and releasing drops the record together with its whole
        // trust list.
        if (print is not { } fp || !Records.TryGetValue(fp, out var r)) return "zalmeno:arms-err-none";
        if (!admin && r.OwnerUid != uid) return "zalmeno:arms-err-notyours";
        Records.Remove(fp);
        return null;
    }

    /// <summary>То же, что <see cref="Register"/>: сбой — ключ, успех — null.</summary>
    public string Trust(string print, string uid, bool admin, string otherUid, string otherName, bool on)
    {
        if (print is not { } fp || !Records.TryGetValue(fp, out var r)) return "zalmeno:arms-err-none";
        if (!admin && r.OwnerUid != uid) return "zalmeno:arms-err-notyours";
        if (otherUid == null) return "zalmeno:arms-err-noplayer";
        // Untrusting is handled before the owner and capacity rules, so removing a player who was
        // never trusted still reports success.
        if (!on) { r.Trusted.Remove(otherUid); return null; }
        // Trusting the owner stores nothing and succeeds, since MayUse already admits the owner.
        if (otherUid == r.OwnerUid) return null;
        // When the list is full, an already trusted player can still be re-added, which only
        // refreshes the stored name.
        if (r.Trusted.Count >= MaxTrusted && !r.Trusted.ContainsKey(otherUid)) return "zalmeno:arms-err-trustfull";
        r.Trusted[otherUid] = otherName;
        return null;
    }

    // ====================== хранение ======================

    /// <summary>Список записей одной строкой JSON.</summary>
    public string ToJson() => JsonConvert.SerializeObject(Records.Values.ToList());

    /// <summary>Пустые данные — пустой реестр; записи без отпечатка или владельца пропускаются.</summary>
    public static ArmsRegistry FromJson(string json)
    {
        var r = new ArmsRegistry();
        if (string.IsNullOrEmpty(json)) return r;
        // A JSON null literal gives a null list and so an empty registry; malformed JSON throws,
        // and both Load and the client handler catch it.
        var list = JsonConvert.DeserializeObject<List<ArmsRecord>>(json);
        if (list == null) return r;
        foreach (var rec in list)
            if (rec is { Print: { } p, OwnerUid: not null })
            {
                // Запись из файла проходит ту же чистку имени, что и вписанная командой.
                rec.Trusted ??= new(); rec.Name = CleanName(rec.Name) ?? "?";
                // If the data holds the same fingerprint twice, the record read last wins.
                r.Records[p] = rec;
            }
        return r;
    }
}

/// <summary>Полный реестр — одним сообщением: маленький, редко меняется, и новичок сразу в курсе.</summary>
[ProtoContract(ImplicitFields = ImplicitFields.AllPublic)]
public class ArmsSyncPacket { public string Json; }

/// <summary>
/// Провод и обе стороны: сервер — хранение и чтение/запись мира, клиент — зеркало.
/// </summary>
public class ArmsRegistrySystem : ModSystem
{
    public const string Channel = ArmsRegistry.DataKey;

    /// <summary>
    /// Set only on the server side; Dispose uses that to tell which static instance to clear.
    /// </summary>
    ICoreServerAPI sapi;

    public override void Start(ICoreAPI api)
    {
        base.Start(api);
        // Registered on both sides in Start, so the message type exists before either side sets
        // handlers or sends.
        api.Network.RegisterChannel(Channel).RegisterMessageType<ArmsSyncPacket>();
    }

    public override void StartClientSide(ICoreClientAPI api)
    {
        // Пуст до первого пакета.
        ArmsRegistry.Client = new ArmsRegistry();
        api.Network.GetChannel(Channel).SetMessageHandler<ArmsSyncPacket>(p =>
        {
            // Each packet replaces the whole mirror; a packet that fails to parse leaves the
            // previous mirror in place.
            try { ArmsRegistry.Client = ArmsRegistry.FromJson(p.Json); }
            catch (Exception e) { api.Logger.Warning("[syrirex] гербовник от сервера не разобран: {0}", e.Message); }
        });
    }

    public override void StartServerSide(ICoreServerAPI api)
    {
        sapi = api;
        // An empty instance exists before SaveGameLoaded fires, and Load then replaces it.
        ArmsRegistry.Server = new ArmsRegistry();
        api.Event.SaveGameLoaded += Load;
        api.Event.GameWorldSave += Save;
        // Each joining player gets the full registry, so their mirror is current before any change
        // broadcast reaches them.
        api.Event.PlayerJoin += p => Send(p);
        Commands(api);
    }

    void Load()
    {
        try
        {
            var data = sapi.WorldManager.SaveGame.GetData(Channel);
            // Absent data comes back as null, which FromJson turns into an empty registry.
            ArmsRegistry.Server = ArmsRegistry.FromJson(data == null ? null : System.Text.Encoding.UTF8.GetString(data));
        }
        catch (Exception e) { sapi.Logger.Error("[syrirex] гербовник не прочитан, начат пустой: {0}", e); ArmsRegistry.Server = new ArmsRegistry(); }
    }

    void Save()
    {
        if (ArmsRegistry.Server == null) return;
        // Stored as UTF-8 JSON under the same key that Load reads.
        sapi.WorldManager.SaveGame.StoreData(Channel, System.Text.Encoding.UTF8.GetBytes(ArmsRegistry.Server.ToJson()));
    }

    /// <summary>
    /// With no target, the packet is broadcast to every player.
    /// </summary>
    void Send(IServerPlayer to = null)
    {
        var p = new ArmsSyncPacket { Json = ArmsRegistry.Server.ToJson() };
        var ch = sapi.Network.GetChannel(Channel);
        if (to != null) ch.SendPacket(p, to);
        else ch.BroadcastPacket(p);
    }

    /// <summary>
    /// Every successful command change writes the world data at once and then broadcasts, in that
    /// order.
    /// </summary>
    void Changed() { Save(); Send(); }

    // ====================== команды ======================

    static BannerDesign InHand(IServerPlayer p)
    {
        // Only a BlockBanner stack with a stored design counts; the block's DesignOf supplies the
        // design whose Fingerprint is looked up.
        var stack = p?.InventoryManager?.ActiveHotbarSlot?.Itemstack;
        if (stack?.Block is not BlockBanner b || !BannerDesign.HasDesign(stack)) return null;
        return b.DesignOf(stack);
    }
    /// <summary>Ключ языка — в ответ команды.</summary>
    static TextCommandResult Err(string key, params object[] a) => TextCommandResult.Error(Lang.Get(key, a));
    static TextCommandResult Ok(string key, params object[] a) => TextCommandResult.Success(Lang.Get(key, a));

    void Commands(ICoreServerAPI api)
    {
        var p = api.ChatCommands.Parsers;
        api.ChatCommands.Create("arms").WithAlias("gerb")
            .WithDescription(Lang.Get("zalmeno:arms-cmd-desc")).RequiresPrivilege(Privilege.chat).RequiresPlayer()

            .BeginSubCommand("register")
                .WithDescription(Lang.Get("zalmeno:arms-cmd-register"))
                .WithArgs(p.All("name"))
                .HandleWith(a =>
                {
                    var player = (IServerPlayer)a.Caller.Player;
                    if (InHand(player) is not { } design) return Err("zalmeno:arms-err-hand");
                    var res = ArmsRegistry.Server.Register(design, player.PlayerUID, player.PlayerName,
                                                           a[0] as string, ArmsRegistry.IsAdmin(player), out var rec);
                    // Only the taken case reports the existing owner and name; every other failure
                    // key receives MaxPerPlayer as its argument.
                    if (res != null) return res == "zalmeno:arms-err-taken" ? Err(res, rec.OwnerName, rec.Name) : Err(res, ArmsRegistry.MaxPerPlayer);
                    Changed();
                    return Ok("zalmeno:arms-registered", rec.Name);
                })
            .EndSubCommand()

            .BeginSubCommand("unregister")
                .WithDescription(Lang.Get("zalmeno:arms-cmd-unregister"))
                .HandleWith(a =>
                {
                    var player = (IServerPlayer)a.Caller.Player;
                    if (InHand(player) is not { } design) return Err("zalmeno:arms-err-hand");
                    // A null Fingerprint is passed through and reported by Unregister as
                    // arms-err-none.
                    var res = ArmsRegistry.Server.Unregister(design.Fingerprint, player.PlayerUID, ArmsRegistry.IsAdmin(player));
                    if (res != null) return Err(res);
                    Changed();
                    return Ok("zalmeno:arms-unregistered");
                })
            .EndSubCommand()

            .BeginSubCommand("trust")
                .WithDescription(Lang.Get("zalmeno:arms-cmd-trust"))
                .WithArgs(p.Word("player")).HandleWith(a => TrustCmd(a, true))
            .EndSubCommand()
            .BeginSubCommand("untrust")
                .WithDescription(Lang.Get("zalmeno:arms-cmd-untrust"))
                .WithArgs(p.Word("player")).HandleWith(a => TrustCmd(a, false))
            .EndSubCommand()

            .BeginSubCommand("info")
                .WithDescription(Lang.Get("zalmeno:arms-cmd-info"))
                .HandleWith(a =>
                {
                    if (InHand((IServerPlayer)a.Caller.Player) is not { } design) return Err("zalmeno:arms-err-hand");
                    return ArmsRegistry.Server.Find(design) is { } r
                        ? TextCommandResult.Success(Line(r))
                        : Ok("zalmeno:arms-info-free");
                })
            .EndSubCommand()

            .BeginSubCommand("list")
                .WithDescription(Lang.Get("zalmeno:arms-cmd-list"))
                .WithArgs(p.OptionalWord("all"))
                .HandleWith(a =>
                {
                    var player = (IServerPlayer)a.Caller.Player;
                    // "all" is honoured only for admins; for anyone else it quietly lists just
                    // their own records.
                    var all = a[0] as string == "all" && ArmsRegistry.IsAdmin(player);
                    // Worked example: if the sorted records are A (owner x), B (owner y) and C
                    // (owner x), player x sees "1. A" and "3. C".
                    var shown = Ordered().Where(r => all || r.OwnerUid == player.PlayerUID).ToList();
                    if (shown.Count == 0) return Ok("zalmeno:arms-list-empty");
                    var full = Ordered();    // номер — в полном порядке: его просит remove
                    return TextCommandResult.Success(string.Join("\n",
                        shown.Select(r => $"{full.IndexOf(r) + 1}. {Line(r)}")));
                })
            .EndSubCommand()

            .BeginSubCommand("remove")
                .WithDescription(Lang.Get("zalmeno:arms-cmd-remove"))
                .RequiresPrivilege(Privilege.controlserver)
                .WithArgs(p.Int("number"))
                .HandleWith(a =>
                {
                    // Numbers index the current Ordered list, so a number taken from an earlier
                    // listing points at a different record once the registry has changed.
                    var list = Ordered();
                    var num = (int)a[0];
                    if (num < 1 || num > list.Count) return Err("zalmeno:arms-err-none");
                    var r = list[num - 1];
                    // This removes the record directly, without Unregister's ownership check; the
                    // subcommand already requires controlserver.
                    ArmsRegistry.Server.Records.Remove(r.Print);
                    Changed();
                    return Ok("zalmeno:arms-removed", r.Name, r.OwnerName);
                })
            .EndSubCommand();
    }

    /// <summary>По дате (<see cref="ArmsRecord.Date"/> — <c>yyyy-MM-dd</c>, сравнивается как строка), затем владелец, имя, отпечаток.</summary>
    static List<ArmsRecord> Ordered() =>
        ArmsRegistry.Server.Records.Values.OrderBy(r => r.Date, StringComparer.Ordinal)
            .ThenBy(r => r.OwnerName, StringComparer.Ordinal)
            .ThenBy(r => r.Name, StringComparer.Ordinal)
            .ThenBy(r => r.Print, StringComparer.Ordinal).ToList();
    /// <summary>
    /// The trusted names are appended only when the record has any.
    /// </summary>
    static string Line(ArmsRecord r)
        => Lang.Get("zalmeno:arms-line", r.Name, r.OwnerName, r.Date)
         + (r.Trusted.Count > 0 ? Lang.Get("zalmeno:arms-line-trusted", string.Join(", ", r.Trusted.Values)) : "");

    TextCommandResult TrustCmd(TextCommandCallingArgs a, bool on)
    {
        var player = (IServerPlayer)a.Caller.Player;
        if (InHand(player) is not { } design) return Err("zalmeno:arms-err-hand");
        var who = a[0] as string;
        // Онлайн — по нику в регистре игры; не в сети — по тому, как вошёл последний раз.
        string uid = null, name = who;
        if (sapi.World.AllOnlinePlayers.FirstOrDefault(x => string.Equals(x.PlayerName, who, StringComparison.OrdinalIgnoreCase)) is { } online)
        { uid = online.PlayerUID; name = online.PlayerName; }
        else if (sapi.PlayerData.GetPlayerDataByLastKnownName(who) is { } pd)
        { uid = pd.PlayerUID; name = pd.LastKnownPlayername ?? who; }
        // If neither lookup finds the player, uid stays null; Trust then answers arms-err-noplayer
        // with the typed name, after its ownership check has passed.
        if (ArmsRegistry.Server.Trust(design.Fingerprint, player.PlayerUID, ArmsRegistry.IsAdmin(player), uid, name, on) is { } res) return Err(res, who);
        Changed();
        return Ok(on ? "zalmeno:arms-trusted" : "zalmeno:arms-untrusted", name);
    }

    public override void Dispose()
    {
        base.Dispose();
        // Clears only the instance belonging to the side this system ran on.
        if (sapi != null) ArmsRegistry.Server = null; else ArmsRegistry.Client = null;
    }
}
