/*
 * Runs the server end to end through TestServer and TestClient, with one test per gameplay
 * feature. Each test sends packets or chat commands, pumps the host a number of ticks, and then
 * asserts on what the client captured (Saw, Last, All, ChatSeen) or on server state reached
 * through Host, Zone and World. Tests often set entity fields such as position, gold or level
 * directly, so they can reach a state without playing to it. The static helpers find live entities
 * by kind and kill a target by repeated attacks from point-blank range.
 */
using System.Numerics;
using Cross_platform.Net;
using Cross_platform.Server;
using Cross_platform.Shared.DTOs;
using Cross_platform.Shared.Enums;
using Cross_platform.Shared.Packets;
using Cross_platform.Sim.Content;
using Cross_platform.Sim.Core;
using Cross_platform.Sim.World;
using Xunit;

namespace Cross_platform.Tests;

/// <summary>One test a job of JOBS.md, through ServerHost on the loopback transport.</summary>
public class ServerJobTests
{
    /// <summary>Stand next to a target and hit it until it dies, the attacker kept topped up.</summary>
    internal static void Kill(TestClient c, Entity target, byte slot = 0)
    {
        // Gives up after 80 rounds of 10 ticks each. Every round places the attacker 1.5 units
        // along X from the target and refills its health and mana, so the attacker cannot die or
        // run dry before the target does.
        for (var i = 0; i < 80 && !target.Dead; i++)
        {
            c.Entity.Position = target.Position + new Vector3(1.5f, 0f, 0f);
            c.Entity.Hp = c.Entity.MaxHp;
            c.Entity.Mana = c.Entity.MaxMana;
            c.Act(slot, target.Id, ticks: 10);
        }
        Assert.True(target.Dead);
    }

    /// <summary>
    /// First throws when no live entity matches, so callers depend on the loaded map containing
    /// one.
    /// </summary>
    internal static Entity Find(TestServer srv, Func<Entity, bool> match)
        => srv.Host.Zone.World.Entities.First(e => !e.Dead && match(e));

    internal static Entity Monster(TestServer srv) => Find(srv, e => e.Kind == EntityKind.Monster);

    /// <summary>An NPC of the main map, by whether it keeps a shop.</summary>
    internal static Entity Npc(TestServer srv, bool vendor)
        => Find(srv, e => e.Kind == EntityKind.Npc && (Archetypes.Get(e.Archetype).ShopId.Length > 0) == vendor);

    /// <summary>A spot on open ground away from the spawn's safe area and its monsters.</summary>
    internal static readonly Vector3 Outside = new(0f, 0f, -30f);

    [Fact]
    public void Job03_SignIn_RegistersThenVerifies_OneSessionPerAccount()
    {
        using var srv = new TestServer();
        var first = srv.Connect();
        Assert.True(first.Login("alice", "secret").Success);
        // The wrong password is refused for a name that now exists, which shows the first login
        // registered the account.
        Assert.False(srv.Connect().Login("alice", "wrong").Success);
        // A password of a single space counts as missing.
        Assert.Equal("Missing credentials.", srv.Connect().Login("bob", " ").Message);
        // A client version of 8 is refused as out of date.
        Assert.Contains("out of date", srv.Connect().Login("bob", "pw", version: 8).Message);

        var again = srv.Connect();
        // Usernames match without regard to case. Logging in as ALICE takes over alice's account,
        // and two ticks later the older link is dropped, leaving one session stored under the
        // lowercase name.
        Assert.True(again.Login("ALICE", "secret").Success);
        srv.Pump(2);
        Assert.False(first.Link.Connected);
        Assert.Single(srv.Host.Sessions, s => s.Username == "alice");
    }

    [Fact]
    public void Job04_Characters_CreateListSelectEnter()
    {
        using var srv = new TestServer();
        var c = srv.Connect();
        c.Login("carol", "pw");
        // " x " fails the 2-20 rule, which can only happen if the surrounding spaces are not
        // counted.
        c.Send(PacketType.CreateCharacter, new CtsCreateCharacterPacket { Name = " x " });
        Assert.True(c.Saw("Name must be 2-20 characters."));
        // VocationId.None and appearance 13 are not kept; the character comes back as Mage with
        // appearance 1.
        c.Send(PacketType.CreateCharacter, new CtsCreateCharacterPacket { Name = "Carol", Vocation = VocationId.None, Appearance = 13 });
        var summary = Assert.Single(c.Last<StcCharacterListPacket>(PacketType.StcCharacterList).Characters);
        Assert.Equal(VocationId.Mage, summary.Vocation);
        Assert.Equal(1, summary.Appearance);
        // Five more creations go past the per-account limit, so at least one is refused.
        for (var i = 0; i < 5; i++) c.Send(PacketType.CreateCharacter, new CtsCreateCharacterPacket { Name = "Alt" + i });
        Assert.True(c.Saw("Name taken or character limit reached."));

        c.Send(PacketType.SelectCharacter, new CtsSelectCharacterPacket { CharacterId = summary.CharacterId });
        var enter = c.Last<StcEnterWorldPacket>(PacketType.StcEnterWorld);
        Assert.Equal("verdant_vale", enter.MapName);
        Assert.Equal(c.Entity.Id, enter.EntityId);
        // A new character enters the world with 5 health potions.
        Assert.Equal(5, enter.CharacterState.HealthPotions);
        Assert.Contains(c.ChatSeen, m => m.Text == "Carol entered the world.");
    }

    [Fact]
    public void Job05_MovementView_InterestRadiusAndPong()
    {
        // With an interest radius of 20, Far placed at z 45 must be left out of Ann's snapshot.
        using var srv = new TestServer(cfg => cfg.InterestRadius = 20f);
        var a = srv.Player("Ann");
        var far = srv.Player("Far");
        far.Entity.Position = new Vector3(0f, 0f, 45f);
        var start = a.Entity.Position;
        // Full positive MoveX for 15 ticks must carry Ann more than one unit along X.
        a.Move(127, 0, 15);
        Assert.True(a.Entity.Position.X > start.X + 1f);

        var view = a.Last<StcSnapshotPacket>(PacketType.StcSnapshot);
        Assert.Contains(view.Entities, e => e.Id == a.Entity.Id);
        Assert.DoesNotContain(view.Entities, e => e.Id == far.Entity.Id);
        // Ann's own entity info is sent exactly once, not with every snapshot.
        Assert.Single(a.All<StcEntityInfoPacket>(PacketType.StcEntityInfo), i => i.EntityId == a.Entity.Id);

        var w = new ByteWriter();
        // The ping is sent as raw bytes rather than as JSON, and the server answers with a pong
        // that echoes stamp 77.
        a.SendRaw(Protocol.WritePing(w, 77).Span.ToArray());
        var pong = a.Link.Received.Last(p => p.Data[0] == (byte)PacketType.StcPong);
        Assert.True(Protocol.ReadPong(pong.Data, out var stamp, out _));
        Assert.Equal(77u, stamp);
    }

    [Fact]
    public void Job06_Combat_KillsXpPotionsAndPvp()
    {
        using var srv = new TestServer();
        var a = srv.Player("Hero");
        var wolf = Monster(srv);
        a.Entity.Position = wolf.Position + new Vector3(1.5f, 0f, 0f);
        // Ninety ticks next to the monster are enough for it to hit back.
        srv.Pump(90);
        Assert.True(a.Entity.Hp < a.Entity.MaxHp, "the monster fights back");
        var potions = a.Entity.Inventory.Sum(s => s.ItemId == Items.Get("health_potion").Id ? s.Count : 0);
        // Item slot 0 drinks a health potion, which consumes exactly one.
        a.Act(itemSlot: 0);
        Assert.Equal(potions - 1, a.Entity.Inventory.Sum(s => s.ItemId == Items.Get("health_potion").Id ? s.Count : 0));
        Kill(a, wolf);
        Assert.True(a.Entity.Xp > 0 || a.Entity.Level > 1);

        var b = srv.Player("Villain");
        a.Chat("/pvp");
        Assert.True(a.Saw("PvP flag ON"));
        b.Chat("/pvp");
        // Both players have flagged for PvP. The victim is moved Outside, away from the spawn's
        // safe area, before the attack.
        b.Entity.Position = Outside;
        Kill(a, b.Entity, slot: 1);
        srv.Pump();
        // The victim receives the kill notice on the system channel, along with the killer's kill
        // tally.
        Assert.Contains(b.ChatSeen, m => m.Channel == ChatChannel.System && m.Text.StartsWith("Hero slew Villain") && m.Text.Contains("(1 kills"));
        Assert.Equal(1, b.Entity.PvpDeaths);
        // Six seconds of ticks are enough for the victim to respawn near its home X.
        srv.Pump(SimConfig.Ticks(6f));
        Assert.False(b.Entity.Dead);
        Assert.Equal(b.Entity.HomePosition.X, b.Entity.Position.X, 0.5f);
    }

    [Fact]
    public void Job07_Inventory_GiveEquipUnequipDropPickup()
    {
        using var srv = new TestServer(cfg => cfg.Admins = new[] { "gm" });
        var gm = srv.Player("gm");
        var potion = Items.Get("health_potion").Id;
        // Using the item by key spends one of the five starting potions, 5 to 4. The second use
        // two ticks later runs into the potion cooldown.
        gm.Send(PacketType.UseItem, new CtsUseItemPacket { ItemKey = "health_potion" }, ticks: 2);
        Assert.Equal(4, SimWorld.CountOf(gm.Entity, potion));
        gm.Send(PacketType.UseItem, new CtsUseItemPacket { ItemKey = "health_potion" }, ticks: 2);
        Assert.True(gm.Saw("Potions are on cooldown."));
        // /give works because gm is listed in Admins; the staff is refused on level.
        gm.Chat("/give oak_staff");
        gm.Send(PacketType.EquipItem, new CtsEquipItemPacket { ItemKey = "oak_staff" });
        Assert.True(gm.Saw("Level too low to equip"));
        gm.Chat("/give leather_vest");
        Assert.True(gm.Saw("Gave 1x"));
        gm.Send(PacketType.EquipItem, new CtsEquipItemPacket { ItemKey = "leather_vest" });
        var worn = gm.Last<StcInventoryUpdatePacket>(PacketType.StcInventoryUpdate).State;
        Assert.Equal("leather_vest", worn.EquippedItems[(int)EquipSlot.Chest].ItemKey);
        gm.Send(PacketType.UnequipItem, new CtsUnequipItemPacket { Slot = EquipSlot.Chest });
        Assert.Contains(gm.Last<StcInventoryUpdatePacket>(PacketType.StcInventoryUpdate).State.Inventory, i => i.ItemKey == "leather_vest");

        gm.Send(PacketType.DropItem, new CtsDropItemPacket { ItemKey = "leather_vest", Count = 1 }, ticks: 2);
        // Dropping the vest creates exactly one loot entry in the world. Picking it up by its Id
        // restores the vest and empties the loot list.
        var drop = Assert.Single(srv.Host.Zone.World.Loot);
        Assert.DoesNotContain(gm.Last<StcInventoryUpdatePacket>(PacketType.StcInventoryUpdate).State.Inventory, i => i.ItemKey == "leather_vest");
        gm.Send(PacketType.PickupLoot, new CtsPickupLootPacket { DropId = drop.Id }, ticks: 2);
        Assert.Contains(gm.Last<StcInventoryUpdatePacket>(PacketType.StcInventoryUpdate).State.Inventory, i => i.ItemKey == "leather_vest");
        Assert.Empty(srv.Host.Zone.World.Loot);
    }

    [Fact]
    public void Job08_Chat_SayWhisperLimitsMuteHelp()
    {
        using var srv = new TestServer();
        var a = srv.Player("Anna");
        var b = srv.Player("Bert");
        a.Chat("hello all");
        Assert.Contains(b.ChatSeen, m => m.Channel == ChatChannel.Global && m.SenderName == "Anna" && m.Text == "hello all");
        a.Chat("/w Bert psst");
        Assert.Contains(b.ChatSeen, m => m.Channel == ChatChannel.Whisper && m.Text == "psst");
        a.Chat("/p hi");
        Assert.True(a.Saw("You are not in a party."));
        a.Chat("/g hi");
        Assert.True(a.Saw("You are not in a guild."));
        a.Chat("/help");
        Assert.True(a.Saw("Chat: /w <player> <text>"));
        Assert.False(a.Saw("Admin:"));
        a.Chat("/dance");
        Assert.True(a.Saw("Unknown command /dance."));
        // Six messages in a row trip the chat rate limit.
        for (var i = 0; i < 6; i++) a.Chat("spam " + i);
        Assert.True(a.Saw("You're sending messages too fast."));

        // Console commands act on the host directly, with no client involved. A 5-minute mute
        // stops Bert's message from reaching Anna until unmute.
        Program.ConsoleCommand(srv.Host, "mute Bert 5");
        b.Chat("can I talk?");
        Assert.True(b.Saw("You're muted for 5 min more."));
        Assert.DoesNotContain(a.ChatSeen, m => m.Text == "can I talk?");
        Program.ConsoleCommand(srv.Host, "unmute Bert");
        b.Chat("thanks");
        Assert.Contains(a.ChatSeen, m => m.Text == "thanks");
    }

    [Fact]
    public void Job09_Party_InviteAcceptRosterGraceRejoinLeave()
    {
        using var srv = new TestServer();
        var a = srv.Player("Lead");
        var b = srv.Player("Mate");
        a.Chat("/invite Mate");
        Assert.Equal(InviteKind.Party, b.Last<StcInvitePacket>(PacketType.StcInvite).Kind);
        b.Chat("/accept");
        Assert.True(a.Saw("Mate joined the party."));
        // The 15 ticks give the roster update time to go out; the leader is listed first.
        srv.Pump(15);
        var roster = a.Last<StcPartyRosterPacket>(PacketType.StcPartyRoster);
        Assert.Equal(new[] { "Lead", "Mate" }, roster.Members.Select(m => m.Name));
        Assert.True(roster.Members[0].IsLeader);

        var characterId = b.Session.CharacterId;
        // Dropping Mate's link without /leave keeps him in the party, shown as offline.
        b.Link.Disconnect();
        srv.Pump(15);
        Assert.True(a.Saw("Mate lost connection."));
        Assert.True(a.Last<StcPartyRosterPacket>(PacketType.StcPartyRoster).Members.Single(m => m.Name == "Mate").Offline);

        var back = srv.Connect();
        // The same name and password reach the same account, so selecting the old character
        // rejoins the party.
        back.Login("Mate", "pw-Mate");
        back.Send(PacketType.SelectCharacter, new CtsSelectCharacterPacket { CharacterId = characterId });
        Assert.True(back.Saw("You're back with your party."));
        a.Chat("/party");
        Assert.True(a.Saw("Party: Lead (lv 1"));
        back.Chat("/leave");
        // The party had two members, so one leaving disbands it.
        Assert.True(a.Saw("Mate left; the party was disbanded."));
    }

    [Fact]
    public void Job10_Guild_CreateInviteAcceptRoster()
    {
        using var srv = new TestServer();
        var a = srv.Player("Founder");
        var b = srv.Player("Recruit");
        a.Chat("/guild create Night Watch");
        Assert.True(a.Saw("Guild \"Night Watch\" founded."));
        // Guild names are compared without regard to case.
        b.Chat("/guild create night watch");
        Assert.True(b.Saw("That guild name is taken."));
        // The store itself refuses a taken name, whoever asks.
        Assert.Null(new Cross_platform.Server.Database.GuildDatabase(srv.Config.DataDirectory).Create("NIGHT WATCH", "c", "Copycat"));
        a.Chat("/guild invite Recruit");
        Assert.Equal("Night Watch", b.Last<StcInvitePacket>(PacketType.StcInvite).GuildName);
        b.Chat("/guild accept");
        Assert.True(a.Saw("Recruit joined \"Night Watch\"."));
        a.Chat("/guild roster");
        // The roster line shows a member cap of 40.
        Assert.True(a.Saw("Night Watch (2/40): Founder (leader), Recruit"));
        b.Send(PacketType.GuildRosterRequest, new CtsGuildRosterRequestPacket());
        var roster = b.Last<StcGuildRosterPacket>(PacketType.StcGuildRoster);
        Assert.Equal(2, roster.Members.Count(m => m.Online));
        b.Chat("/g for the watch");
        Assert.Contains(a.ChatSeen, m => m.Channel == ChatChannel.Guild && m.Text == "for the watch");
        b.Chat("/guild info");
        Assert.True(b.Saw("Guild: Night Watch (2 members)"));
    }

    [Fact]
    public void Job11_Trade_OfferLockConfirmSwap()
    {
        using var srv = new TestServer(cfg => cfg.Admins = new[] { "Seller" });
        var a = srv.Player("Seller");
        var b = srv.Player("Buyer");
        a.Chat("/give wolf_pelt 3");
        // The buyer gets 50 gold, enough for the 30 offered below. The seller offers 2 of the 3
        // pelts.
        b.Entity.Gold = 50;
        a.Chat("/trade Buyer");
        Assert.Equal(InviteKind.Trade, b.Last<StcInvitePacket>(PacketType.StcInvite).Kind);
        b.Chat("/trade accept");
        Assert.True(a.Last<StcTradeStatePacket>(PacketType.StcTradeState).Open);
        a.Send(PacketType.Trade, new CtsTradePacket { Action = TradeAction.Offer, Items = { new TradeItemDto { Key = "wolf_pelt", Count = 2 } } });
        b.Send(PacketType.Trade, new CtsTradePacket { Action = TradeAction.Offer, Gold = 30 });
        Assert.Equal(2, b.Last<StcTradeStatePacket>(PacketType.StcTradeState).Theirs.Items.Single().Count);
        // Both sides lock before either confirms, and the swap goes through only once both have
        // confirmed.
        foreach (var c in new[] { a, b }) c.Send(PacketType.Trade, new CtsTradePacket { Action = TradeAction.Lock });
        foreach (var c in new[] { a, b }) c.Send(PacketType.Trade, new CtsTradePacket { Action = TradeAction.Confirm }, ticks: 2);
        Assert.Equal("Trade complete.", b.Last<StcTradeStatePacket>(PacketType.StcTradeState).Message);
        // A balance of 30 holds only if the seller started with no gold.
        Assert.Equal(30, a.Entity.Gold);
        Assert.Equal(2, b.Entity.Inventory.Single(s => s.ItemId == Items.Get("wolf_pelt").Id).Count);

        a.Chat("/trade Buyer");
        b.Chat("/trade accept");
        // Moving the buyer 20 units away and pumping 16 ticks makes the server close the open
        // trade on distance.
        b.Entity.Position += new Vector3(20f, 0f, 0f);
        srv.Pump(16);
        Assert.False(a.Last<StcTradeStatePacket>(PacketType.StcTradeState).Open);
        Assert.Contains("too far apart", a.Last<StcTradeStatePacket>(PacketType.StcTradeState).Message);
    }

    [Fact]
    public void Job12_Quests_AcceptAtGiverProgressTurnInFollowUp()
    {
        using var srv = new TestServer();
        var a = srv.Player("Questor");
        a.Chat("/quest list");
        Assert.True(a.Saw("[Available] wolf_cull"));
        // The non-vendor NPC is the one that offers wolf_cull; the player must stand within 2
        // units to talk to it.
        var giver = Npc(srv, vendor: false);
        a.Entity.Position = giver.Position + new Vector3(2f, 0f, 0f);
        a.Send(PacketType.InteractNpc, new CtsInteractNpcPacket { NpcId = (int)giver.Id });
        Assert.Contains("wolf_cull", a.Last<StcNpcDialogPacket>(PacketType.StcNpcDialog).Available);
        a.Send(PacketType.QuestAccept, new CtsQuestAcceptPacket { NpcId = (int)giver.Id, QuestId = "wolf_cull" });
        Assert.True(a.Saw("Quest accepted: "));

        // Clear discards earlier captures, so the inventory update found below comes from the
        // kill.
        a.Clear();
        Kill(a, Monster(srv));
        Assert.Equal(1, a.Entity.ActiveQuests.Single().Progress[0]);
        Assert.NotNull(a.Last<StcInventoryUpdatePacket>(PacketType.StcInventoryUpdate));
        // Progress is set straight to the objective's count, which skips the remaining kills.
        a.Entity.ActiveQuests.Single().Progress[0] = Quests.Get("wolf_cull").Objectives[0].Count;
        a.Entity.Position = giver.Position + new Vector3(2f, 0f, 0f);
        var gold = a.Entity.Gold;
        a.Send(PacketType.QuestTurnIn, new CtsQuestTurnInPacket { NpcId = (int)giver.Id, QuestId = "wolf_cull" });
        Assert.True(a.Saw("Quest complete: "));
        Assert.True(a.Entity.Gold > gold);

        // The follow-up is the quest from the same giver that requires wolf_cull, and the dialog
        // sent after turn-in must already list it.
        var followUp = Quests.OfferedBy(Archetypes.Get(giver.Archetype).Key).First(q => q.RequiresQuestId == "wolf_cull");
        Assert.Contains(followUp.Id, a.Last<StcNpcDialogPacket>(PacketType.StcNpcDialog).Available);
        a.Chat("/quest accept " + followUp.Id);
        var vendor = Npc(srv, vendor: true);
        a.Entity.Position = vendor.Position + new Vector3(2f, 0f, 0f);
        // Talking to the vendor advances the follow-up, which is then turned in by chat command
        // while still standing at the vendor.
        a.Send(PacketType.InteractNpc, new CtsInteractNpcPacket { NpcId = (int)vendor.Id });
        Assert.True(a.Saw("Quest updated."));
        a.Chat("/quest turnin " + followUp.Id);
        Assert.Contains(followUp.Id, a.Entity.CompletedQuestIds);
    }

    [Fact]
    public void Job13_Crafting_ListMissingAndCraft()
    {
        using var srv = new TestServer(cfg => cfg.Admins = new[] { "Smith" });
        var a = srv.Player("Smith");
        // A recipe needing level 1 or less can be crafted by a new character.
        var recipe = Recipes.All.First(r => r.RequiredLevel <= 1);
        a.Chat("/craft");
        Assert.True(a.Saw($"(/craft {recipe.Id})"));
        a.Chat("/craft " + recipe.Id);
        Assert.True(a.Saw("You don't have the ingredients for that."));
        // Each ingredient is granted in its exact count, so the craft is tested with no surplus.
        foreach (var i in recipe.Ingredients) a.Chat($"/give {Items.Get(i.ItemId).Key} {i.Count}");
        a.Chat("/craft " + recipe.Id);
        Assert.True(a.Saw($"Crafted {recipe.ResultCount}x {Items.Get(recipe.ResultItemId).DisplayName}."));
        Assert.Contains(a.Entity.Inventory, s => s.ItemId == recipe.ResultItemId);
    }

    [Fact]
    public void Job14_Passives_ListAndAllocate()
    {
        using var srv = new TestServer();
        var a = srv.Player("Sage");
        a.Chat("/stat");
        // A new character has 5 unspent passive points; spending 2 leaves 3, so the 9 asked for
        // below is refused.
        Assert.True(a.Saw("Passive points: 5 unspent."));
        var hp = a.Entity.MaxHp;
        a.Chat("/stat vitality 2");
        Assert.True(a.Saw("2 point(s) into vitality. 3 remaining."));
        Assert.True(a.Entity.MaxHp > hp);
        a.Chat("/stat might 9");
        Assert.True(a.Saw("Not enough unspent points."));
        // luck is not one of the four passive stats, so the usage text is returned.
        a.Chat("/stat luck");
        Assert.True(a.Saw("Usage: /stat <vitality|wisdom|might|fortitude> [points]"));
    }

    [Fact]
    public void Job15_Shops_TalkOpenBuySell()
    {
        using var srv = new TestServer();
        var a = srv.Player("Shopper");
        var vendor = Npc(srv, vendor: true);
        a.Entity.Position = Outside;
        a.Send(PacketType.InteractNpc, new CtsInteractNpcPacket { NpcId = (int)vendor.Id });
        // Standing Outside is too far from the vendor to talk.
        Assert.True(a.Saw("Too far away."));
        a.Entity.Position = vendor.Position + new Vector3(2f, 0f, 0f);
        a.Send(PacketType.InteractNpc, new CtsInteractNpcPacket { NpcId = (int)vendor.Id });
        var shop = a.Last<StcShopOpenPacket>(PacketType.StcShopOpen);
        var potion = shop.Items.First(i => i.ItemKey == "health_potion");
        a.Send(PacketType.ShopBuy, new CtsShopBuyPacket { ShopId = shop.ShopId, ItemKey = "health_potion", Count = 1 });
        Assert.True(a.Saw("Not enough gold."));
        // Gold is set to exactly twice the price, so buying two leaves 0 and raises potions from 5
        // to 7.
        a.Entity.Gold = potion.BuyPrice * 2;
        a.Send(PacketType.ShopBuy, new CtsShopBuyPacket { ShopId = shop.ShopId, ItemKey = "health_potion", Count = 2 });
        Assert.Equal(7, a.Last<StcInventoryUpdatePacket>(PacketType.StcInventoryUpdate).State.HealthPotions);
        Assert.Equal(0, a.Entity.Gold);
        a.Send(PacketType.ShopSell, new CtsShopSellPacket { ShopId = shop.ShopId, ItemKey = "health_potion", Count = 1 });
        Assert.True(a.Entity.Gold > 0);
        a.Send(PacketType.OpenShop, new CtsOpenShopPacket { NpcId = (int)vendor.Id });
        // OpenShop by NPC id sends a second shop window.
        Assert.Equal(2, a.All<StcShopOpenPacket>(PacketType.StcShopOpen).Count);
        a.Entity.Position = Outside;
        a.Send(PacketType.ShopBuy, new CtsShopBuyPacket { ShopId = shop.ShopId, ItemKey = "health_potion", Count = 1 });
        // Buying checks vendor range on each request, not only when the shop is opened.
        Assert.True(a.Saw("No vendor nearby."));
    }

    [Fact]
    public void Job16_PvpBoard_StatsTopAndRequest()
    {
        using var srv = new TestServer();
        var a = srv.Player("Duelist");
        // Kills and bounty are set directly; the player is the only one on the board.
        a.Entity.PvpKills = 3;
        a.Entity.Bounty = 20;
        a.Chat("/pvp stats");
        Assert.True(a.Saw("PvP: 3 kills, 0 deaths, 20 gold bounty on your head."));
        a.Chat("/top");
        Assert.True(a.Saw("1. Duelist — 3K/0D, 20 bounty"));
        a.Send(PacketType.TopRequest, new CtsTopRequestPacket());
        Assert.Equal("Duelist", a.Last<StcTopResultPacket>(PacketType.StcTopResult).Entries.Single().Name);
    }

    [Fact]
    public void Job17_InGameAdmin_OnlyForAdminsAndAudited()
    {
        using var srv = new TestServer(cfg => cfg.Admins = new[] { "boss" });
        var boss = srv.Player("boss");
        var pleb = srv.Player("pleb");
        pleb.Chat("/kick boss");
        // Admin commands from a non-admin are refused before they run.
        Assert.True(pleb.Saw("That's an admin command."));
        boss.Chat("/help");
        Assert.True(boss.Saw(ServerHost.AdminHelp));
        boss.Chat("/announce maintenance soon");
        Assert.Contains(pleb.ChatSeen, m => m.Text == "[Server] maintenance soon");
        boss.Chat("/kick pleb afk");
        srv.Pump(12);
        Assert.Contains("afk", pleb.Last<StcKickedPacket>(PacketType.StcKicked).Message);
        Assert.False(pleb.Link.Connected);
        // The kick is written to audit.log in the data directory.
        Assert.Contains("admin.kick", File.ReadAllText(Path.Combine(srv.Config.DataDirectory, "audit.log")));

        // On a trusted server, op, who is not listed in Admins, can still run /bans.
        using var local = new TestServer(trusted: true);
        var op = local.Player("op");
        op.Chat("/bans");
        Assert.True(op.Saw("Nobody is banned."));
    }

    [Fact]
    public void Job18_Portals_InstanceScaledWayBackSharedZoneGates()
    {
        using var srv = new TestServer();
        var a = srv.Player("Delver");
        var b = srv.Player("Friend");
        a.Chat("/invite Friend");
        b.Chat("/accept");
        // The instanced dungeon entrance sits in the main map; standing on it for 6 ticks moves
        // the player inside.
        var crypt = srv.Host.Zone.Map.World.DungeonEntrances.First(d => d.Instanced);
        a.Entity.Position = crypt.Position;
        srv.Pump(6);
        Assert.True(a.Saw("You enter "));
        var inside = a.Session.Zone;
        Assert.NotSame(srv.Host.Zone, inside);
        Assert.Equal(1, srv.Host.InstanceCount);
        var ghoul = inside.World.Entities.First(e => e.Kind == EntityKind.Monster);
        // The same archetype and level spawned into a fresh world gives the unscaled HP. The
        // monster inside the instance has 1.45 times that.
        var solo = Archetypes.Spawn(new SimWorld(inside.Map), ghoul.Archetype, Vector3.Zero, ghoul.Level);
        Assert.Equal(solo.MaxHp * 1.45f, ghoul.MaxHp, 0.1f);
        b.Entity.Position = crypt.Position;
        srv.Pump(6);
        // The party member who steps on the same entrance joins the existing instance, so only one
        // instance exists.
        Assert.Same(inside, b.Session.Zone);

        srv.Pump(SimConfig.Ticks(3f));
        var exit = inside.Map.World.DungeonEntrances.First();
        foreach (var c in new[] { a, b }) c.Entity.Position = exit.Position;
        srv.Pump(6);
        Assert.Same(srv.Host.Zone, a.Session.Zone);
        // Once both players have left, the empty instance is removed after InstanceIdleTicks.
        srv.Pump(ServerHost.InstanceIdleTicks + 2);
        Assert.Equal(0, srv.Host.InstanceCount);

        var heights = srv.Host.Zone.Map.World.DungeonEntrances.First(d => !d.Instanced);
        srv.Pump(SimConfig.Ticks(3f));
        a.Entity.Position = heights.Position;
        srv.Pump(6);
        // The shared zone's gate checks MinLevel; raising the player's level lets them through.
        Assert.True(a.Saw($"You must be level {heights.MinLevel} to go there."));
        a.Entity.Level = heights.MinLevel;
        srv.Pump(SimConfig.Ticks(3f));
        a.Entity.Position = heights.Position;
        srv.Pump(6);
        Assert.Equal(heights.TargetZoneId, a.Session.Zone.Name);
        // Entering the shared zone does not create an instance.
        Assert.Equal(0, srv.Host.InstanceCount);
    }

    [Fact]
    public void Job19_Persistence_SaveOnLeaveAndResume()
    {
        using var srv = new TestServer();
        var a = srv.Player("Keeper");
        // The second move has zero input, which lets the player come to rest before the position
        // is recorded.
        a.Move(127, 0, 20);
        a.Move(0, 0, 1);
        var spot = a.Entity.Position;
        var account = a.Session.AccountId;
        var id = a.Session.CharacterId;
        a.Entity.Gold = 42;
        // Pumps exactly up to the next multiple of SaveIntervalTicks. For example, at tick 130
        // with an interval of 100, that is 100 - 30 = 70 ticks.
        srv.Pump(ServerHost.SaveIntervalTicks - srv.Host.Tick % ServerHost.SaveIntervalTicks);
        // Characters are saved under characters/<account>/<id>.json, and accounts under
        // accounts/<account>.json.
        var file = Path.Combine(srv.Config.DataDirectory, "characters", account, id + ".json");
        Assert.Contains("\"Gold\": 42", File.ReadAllText(file));
        Assert.True(File.Exists(Path.Combine(srv.Config.DataDirectory, "accounts", account + ".json")));

        a.Link.Disconnect();
        srv.Pump();
        var back = srv.Connect();
        back.Login("Keeper", "pw-Keeper");
        back.Send(PacketType.SelectCharacter, new CtsSelectCharacterPacket { CharacterId = id });
        var enter = back.Last<StcEnterWorldPacket>(PacketType.StcEnterWorld);
        // After reconnecting, the character resumes at its saved X, within 0.1.
        Assert.Equal(spot.X, enter.SpawnX, 0.1f);
        Assert.Equal(42, enter.CharacterState.Gold);
    }

    [Fact]
    public void Job20_AbuseLimits_OversizeFloodAndBadPackets()
    {
        using var srv = new TestServer();
        var big = srv.Player("Big");
        // A chat message longer than MaxJsonPacket gets the sender kicked with the traffic
        // message.
        big.Chat(new string('x', ServerHost.MaxJsonPacket + 10));
        srv.Pump(12);
        Assert.Equal("Disconnected: too much traffic from your game.", big.Last<StcKickedPacket>(PacketType.StcKicked).Message);
        Assert.False(big.Link.Connected);

        var flood = srv.Player("Flood");
        var w = new ByteWriter();
        // Four times PacketBudget plus one packets sent in a single burst get the flood client
        // disconnected.
        for (var i = 0; i < ServerHost.PacketBudget * 4 + 1; i++)
            flood.Link.Send(Protocol.WriteJson(w, PacketType.TopRequest, new CtsTopRequestPacket()).Span);
        srv.Pump(12);
        Assert.False(flood.Link.Connected);

        var bad = srv.Connect();
        // A Login packet whose JSON cannot be parsed drops the connection.
        bad.SendRaw(new byte[] { (byte)PacketType.Login, (byte)'{', (byte)'!' }, ticks: 2);
        Assert.False(bad.Link.Connected);
    }

    [Fact]
    public void Job21_Backups_SnapshotAndPrune()
    {
        // A fresh temporary directory keeps test runs apart; backups go to a sibling directory
        // with the -backups suffix.
        var data = Path.Combine(Path.GetTempPath(), "cp-backup-" + Guid.NewGuid().ToString("N"));
        var backups = data + "-backups";
        try
        {
            // Snapshot returns null when the data directory does not exist.
            Assert.Null(DataBackup.Snapshot(data));
            Directory.CreateDirectory(Path.Combine(data, "accounts"));
            File.WriteAllText(Path.Combine(data, "accounts", "a.json"), "{}");
            Directory.CreateDirectory(backups);
            // Three older archives named with timestamps from the year 2000 are placed beside the
            // data.
            for (var i = 1; i <= 3; i++) File.WriteAllText(Path.Combine(backups, $"saves-2000010{i}-000000.zip"), "");
            var archive = DataBackup.Snapshot(data, keep: 2);
            Assert.NotNull(archive);
            // With keep 2, only the new archive and the newest old one remain. The descending name
            // order puts the new archive first.
            Assert.Equal(new[] { Path.GetFileName(archive), "saves-20000103-000000.zip" },
                Directory.GetFiles(backups).Select(Path.GetFileName).OrderDescending());
            using var zip = System.IO.Compression.ZipFile.OpenRead(archive);
            // Entries are stored relative to the data directory; backslashes are normalized before
            // comparing.
            Assert.Contains(zip.Entries, e => e.FullName.Replace('\\', '/') == "accounts/a.json");
        }
        finally
        {
            // Cleanup ignores errors so that it cannot hide the test's own result.
            try { Directory.Delete(data, true); Directory.Delete(backups, true); } catch { }
        }
    }
}
