using System;
using Calrivan.World.Ports;
using Obririx.Sim.Kernel;

namespace Calrivan.World.Modules;

/// <summary>Module "wallet". Per-entity coins, added and taken by command and journaled as events.</summary>
internal sealed class WalletModule : IModule
{
    public const string Id = "wallet";

    public ModuleManifest Manifest { get; } = new(
        Id,
        1,
        new[] { BodiesModule.Id, TuningModule.Id });

    /// <summary>
    /// This one instance is registered below as the table and as both views, so the views see the
    /// same rows and journal.
    /// </summary>
    private readonly WalletTable _t = new();

    public void Build(IModuleBuilder b)
    {
        b.Table(_t);
        b.View<IWalletView, WalletTable>(_t);
        b.View<IWalletSection, WalletTable>(_t);

        // One command per direction, not one command with a signed amount. In the signed form -5 is
        // "less than the default" and nothing else — it passes every bound. Here a non-positive amount
        // is rejected outright.
        //
        // Gain and loss are not separate reasons on one command. A separate command per direction means a
        // client that knows it can only earn never has a loss verb in its vocabulary at all.

        b.Command<CoinsAddCommand>("hg.coins-add", ValidateAdd, ExecuteAdd, WriteCoins<CoinsAddCommand>,
            static (ref SimReader r) => new CoinsAddCommand(r.ReadEntity(), r.ReadInt64(), (CoinReason)r.ReadByte(), r.ReadUInt32()));
        b.Command<CoinsTakeCommand>("hg.coins-take", ValidateTake, ExecuteTake, WriteCoins<CoinsTakeCommand>,
            static (ref SimReader r) => new CoinsTakeCommand(r.ReadEntity(), r.ReadInt64(), (CoinReason)r.ReadByte(), r.ReadUInt32()));

        b.Command<TestGrantCoinsCommand>("hg.test-coins", ValidateTest, ExecuteTest,
            static (w, c) => w.WriteInt64(c.Amount),
            static (ref SimReader r) => new TestGrantCoinsCommand(r.ReadInt64()));

        // Only section 7 messages for living entities are imported. Afterwards, rows of entities
        // no longer alive are pruned.
        b.System("import", Phase.PreStep, Import).Writes<WalletTable>();

        b.System("publish", Phase.Publish, Publish).Writes<WalletTable>();

        // Section 1; the saved version is passed through to the table's reader.
        b.SaveSection(1, w => _t.Write(w), (ref SimReader r, int v) => _t.Read(ref r, v));
    }

    /// <summary>
    /// Serves both coin commands. The field order (entity, int64 amount, byte reason, uint32
    /// subject) must match the reader lambdas registered with each command.
    /// </summary>
    private static void WriteCoins<T>(SimWriter w, T c) where T : Command
    {
        (EntityId who, long amount, CoinReason reason, uint subject) = c switch
        {
            CoinsAddCommand a  => (a.Entity, a.Amount, a.Reason, a.Subject),
            CoinsTakeCommand t => (t.Entity, t.Amount, t.Reason, t.Subject),
            _ => throw new ArgumentException("not a coins command", nameof(c)),
        };
        w.WriteEntity(who);
        w.WriteInt64(amount);
        w.WriteByte((byte)reason);
        w.WriteUInt32(subject);
    }

    // The checks that are common to both directions: a positive amount, and a reason from outside the
    // enum, which the byte wire can carry.
    private static string? Common(CommandReadContext ctx, EntityId e, long amount, CoinReason reason)
    {
        // The accepted range is 1 to 1,000,000,000 inclusive, so zero and negatives are rejected.
        // The bound also keeps an amount plus a capped balance far below the int64 limit.
        if (amount is <= 0 or > 1000000000)
        {
            return "wallet.bad-amount";
        }
        if ((byte)reason is 0 or > 16)
        {
            return "wallet.bad-amount";
        }
        // The one sanctioned out-of-system write. Gated at the boundary, here as well as in
        // TestGrantCoins, because 'hg.coins-add' is also the wire name and an ungated reason is one
        // message away.
        if (reason == CoinReason.Test && !ctx.View<ITuningView>().Tuning.TestHooks)
        {
            return "monsters.test-hooks-off";
        }
        // In a preview the entity need not be alive yet; otherwise a dead or unknown entity is
        // rejected.
        return ctx.IsPreview || ctx.IsAlive(e) ? null : "body.no-entity";
    }

    private CommandResult ValidateAdd(CommandReadContext ctx, CoinsAddCommand c)
    {
        string? bad = Common(ctx, c.Entity, c.Amount, c.Reason);
        if (bad is not null)
        {
            return CommandResult.Reject(bad);
        }
        // Checked here, not in the executor, so an over-cap grant is a *reject* and the account can see
        // it did not happen instead of finding the ledger silently short.
        return _t.Coins(c.Entity) + c.Amount > 1000000000L
            ? CommandResult.Reject("wallet.over-cap")
            : CommandResult.Accept;
    }

    private void ExecuteAdd(CommandContext ctx, CoinsAddCommand c)
    {
        // This is a ref into the table's row, so the updates below write in place.
        ref WalletRow w = ref _t.Rows.Ensure(c.Entity);
        w.Balance += c.Amount;
        w.In += c.Amount;
        // The event carries the signed change and the balance after it.
        _t.Journal.Add(new CoinsChangedEvent(c.Entity, c.Amount, w.Balance, c.Reason, c.Subject));
    }

    private CommandResult ValidateTake(CommandReadContext ctx, CoinsTakeCommand c)
    {
        string? bad = Common(ctx, c.Entity, c.Amount, c.Reason);
        if (bad is not null)
        {
            return CommandResult.Reject(bad);
        }
        // Overdraw is a reject, not a clamp, for the same reason the cap is: a buy that charges you less
        // than it said would be the quietest bug a shop could have.
        return _t.Coins(c.Entity) < c.Amount
            ? CommandResult.Reject("wallet.overdraw")
            : CommandResult.Accept;
    }

    private void ExecuteTake(CommandContext ctx, CoinsTakeCommand c)
    {
        ref WalletRow w = ref _t.Rows.Ensure(c.Entity);
        // int64: a lifetime of gains cannot overflow it, and the cap bounds the balance below it anyway.
        w.Balance -= c.Amount;
        w.Out += c.Amount;
        // The amount is negated so that takes journal a negative change. Amounts are at most
        // 1,000,000,000, so the negation cannot overflow.
        _t.Journal.Add(new CoinsChangedEvent(c.Entity, -c.Amount, w.Balance, c.Reason, c.Subject));
    }

    private static CommandResult ValidateTest(CommandReadContext ctx, TestGrantCoinsCommand c)
    {
        if (!ctx.View<ITuningView>().Tuning.TestHooks)
        {
            return CommandResult.Reject("monsters.test-hooks-off");
        }
        if (!ctx.View<IBodyView>().TryGetPlayer(c.Player, out EntityId who))
        {
            return CommandResult.Reject("body.not-joined");
        }
        // This delegates to the add validation with reason Test and subject 0, so the same bounds,
        // cap, test-hooks gate and liveness check apply.
        return ctx.Check(new CoinsAddCommand(who, c.Amount, CoinReason.Test, 0));
    }

    private static void ExecuteTest(CommandContext ctx, TestGrantCoinsCommand c)
    {
        ctx.View<IBodyView>().TryGetPlayer(c.Player, out EntityId who);
        ctx.Issue(new CoinsAddCommand(who, c.Amount, CoinReason.Test, 0));
    }

    private static void Import(SystemContext s)
    {
        WalletTable t = s.Write<WalletTable>();
        foreach (Envelope<CharacterSectionMessage> m in s.Messages<CharacterSectionMessage>())
        {
            if (m.Payload.Section != 7 || !s.Entities.IsAlive(m.Entity))
            {
                continue;
            }
            // An imported row replaces any row the entity already had.
            WalletRow row = WalletTable.Import(m.Payload.Version, m.Payload.Bytes);
            t.Rows.Set(m.Entity, ref row);
        }
        t.Rows.PruneDead(s.Entities);
    }

    private static void Publish(SystemContext s)
    {
        WalletTable t = s.Write<WalletTable>();
        for (int i = 0; i < t.Journal.Count; i++)
        {
            s.Publish(t.Journal[i]);
        }
        // The journal is cleared after publishing, so each event goes out once.
        t.Journal.Clear();
    }
}
