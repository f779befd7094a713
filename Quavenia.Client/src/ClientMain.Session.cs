/*
 * Runs the client session. At start it parses the settings, then opens a preview or review mode,
 * connects directly for a combat sync run, or shows the sign-in screen whose token then leads to
 * Connect. Connect opens an ENet peer and the connected callback sends the hello; the server's
 * hello sets the protocol version and session id, and session_ready builds the movement
 * prediction, replays the outbox and asks for the map. Requests other than the hello go through
 * Send and SendRaw, which refuse until a session id exists. Pushed messages come through
 * ReceiveEnvelope into the router handlers set in Route, which update models the screens from
 * CreateScreens read. Each frame _Process retries connections, runs fixed movement steps from
 * caught key presses and redraws the view and HUD, while the smoke helpers at the end await router
 * replies and poll files so two clients can wait for each other.
 */
using System.Text.Json;
using Godot;
using Quavenia.Domain;
using Quavenia.Inventory;
using Quavenia.Protocol;
using Quavenia.Simulation;
using Quavenia.Simulation.Combat;
using Quavenia.World;

namespace Quavenia.Client;

/// <summary>
/// The node the engine runs. It reads the settings, shows the sign-in screen, connects to the server over ENet,
/// hand-shakes, creates the screens and feeds them what the server pushes, turns their hooks into requests, and runs
/// the movement loop. Every message travels as one envelope through the one RPC, <see cref="ReceiveEnvelope"/>.
/// </summary>
public partial class ClientMain : Node2D
{
    /// <summary>The training target the combat smoke run strikes; targets are named kind and number, as cave_goblin_1 is.</summary>
    private const string SmokeTargetId = "training_dummy_1";
    /// <summary>
    /// The goblin whose hits, AI state changes and defeat the combat snapshot handling and the
    /// smoke run track.
    /// </summary>
    private const string GoblinId = "cave_goblin_1";
    /// <summary>
    /// Sent in the hello as the client's build identifier.
    /// </summary>
    private const string ClientBuildId = "quavenia-client-0.1.0";

    /// <summary>
    /// Assigned first thing in _Ready; _Process checks it for null before anything reads it.
    /// </summary>
    private ClientSettings _settings = null!;
    /// <summary>
    /// The smoke run's role: "a" until _Ready replaces it with the settings' combat role; it names
    /// the rendezvous files and picks which file means the other player.
    /// </summary>
    private string role = "a";
    /// <summary>
    /// One id per client run, 32 hex digits without hyphens from the "N" format, attached to every
    /// structured log line.
    /// </summary>
    private readonly string _correlationId = Guid.NewGuid().ToString("N");
    private readonly MessageRouter _router = new();
    /// <summary>
    /// Built with the outbox's maximum age, so the reconnect schedule and the outbox share one time
    /// limit.
    /// </summary>
    private readonly ReconnectSchedule _reconnect = new(CommandOutbox.MaximumAgeMilliseconds);
    private readonly CommandOutbox _outbox = new();
    /// <summary>
    /// Holds the single "details" key so only one item details request is in flight; an
    /// ItemDetailsMessage clears it.
    /// </summary>
    private readonly PendingCommands _detailRequests = new();
    private ENetMultiplayerPeer? _peer;
    private SignInScreen? _signIn;
    /// <summary>
    /// The auth token comes from sign-in and the resume token from a SessionResumeMessage; both
    /// ride in the next hello.
    /// </summary>
    private string? _authToken, _resumeToken;
    /// <summary>
    /// Empty means no session: SendRaw refuses and _Process runs no steps. Accept sets it and
    /// ConnectionLost empties it.
    /// </summary>
    private string _sessionId = "";
    /// <summary>
    /// Starts at the client's current version and is replaced by the version the server's hello
    /// selects; every request carries it.
    /// </summary>
    private ProtocolVersion _selectedProtocol = HandshakeProtocol.CurrentVersion;
    /// <summary>
    /// _closing stops reconnects after a refusal or a disconnect notice; _smokeStarted keeps the
    /// combat smoke run to a single start per process.
    /// </summary>
    private bool _closing, _smokeStarted;
    /// <summary>
    /// When set above zero while closing, _Process closes the peer and quits once Now reaches it.
    /// </summary>
    private long _disconnectAtMilliseconds;

    private WorldView _worldView = null!;
    private WorldHud _hud = null!;
    private InventoryScreen _inventory = null!;
    private MapView _map = null!, _minimap = null!;
    private ChatBox _chat = null!;
    private readonly DisciplinePanelModel _disciplines = new();
    private readonly EquipmentPanelModel _equipment = new();
    private readonly InspectPanelModel _inspect = new();
    private readonly ItemDetailCache _details = new();
    private readonly PartyPanelModel _party = new();
    private readonly EncounterHudModel _encounter = new();
    private readonly RewardPanelModel _rewards = new();
    private readonly RealmBoardModel _realmBoard = new();
    private LoadoutPanelModel _loadout = null!;
    private CraftingPanelModel _crafting = null!;

    private TerrainClientWorld? _terrain;
    /// <summary>
    /// The chunk the last interest request was centred on; null forces a fresh request after each
    /// session start.
    /// </summary>
    private ChunkCoordinate? _interestCenter;
    private HomesteadRegionSnapshotMessage? _homesteadSnapshot;
    private MovementSettings _movement = MovementSettings.Default;
    private ClientMovementPrediction _movementPrediction = null!;
    private StateCorrection _movementState = null!;
    /// <summary>
    /// Uses the default rate until Begin(SessionReady) rebuilds it with the server's movement
    /// settings.
    /// </summary>
    private FixedStepAccumulator _steps = new(MovementSettings.Default.SimulationHz);
    private readonly RemoteActorInterpolationBuffer _remoteActors = new(new RemoteInterpolationSettings());
    /// <summary>
    /// Fractional server tick that _Process advances each frame and snapshots push forward; remote
    /// actors are drawn behind it.
    /// </summary>
    private double _remoteTick;
    private BossStateMessage? _boss;
    private double _bossReceivedAt;
    private CombatantStateMessage? _combatant;
    private readonly List<CombatHitNotice> _combatHits = new();
    private readonly List<EnemyHitNotice> _enemyHits = new();
    /// <summary>
    /// Each distinct goblin AI state in arrival order, with the tick it started.
    /// </summary>
    private readonly List<(string State, long Tick)> _goblinStates = new();
    private readonly List<object> _combatSmokeChecks = new();
    /// <summary>
    /// _smokeDodgePending forces a dodge direction for one step; _facing is the last non-zero move
    /// direction, starting at 1.
    /// </summary>
    private int _smokeDodgePending, _facing = 1;
    /// <summary>
    /// _smokeDodgeSkipsLocalGate lets a forced dodge bypass the stamina and interval gate in Step;
    /// _walkJump makes a scripted walk jump whenever grounded.
    /// </summary>
    private bool _smokeDodgeSkipsLocalGate, _walkJump;
    /// <summary>
    /// The X target in micro-pixels of a scripted walk; Step clears it on arrival.
    /// </summary>
    private long? _walkTargetX;
    /// <summary>
    /// Incremented before each mine input, so the first one sent carries 1.
    /// </summary>
    private long _mineSequence;
    /// <summary>
    /// The ally the next-target key last chose inside a mine run.
    /// </summary>
    private string? _mineTarget;
    /// <summary>The keys a step reads once: caught on every frame, taken by the next step that reads them; the rest go after the frame's steps.</summary>
    private static readonly string[] SteppedActions = ["jump", "dodge", "target_next", "ability_1", "ability_2", "ability_3", "ability_4", "ability_5", "ability_6"];
    /// <summary>
    /// Filled each frame from SteppedActions and emptied by Pressed or after a frame that ran at
    /// least one step.
    /// </summary>
    private readonly HashSet<string> _pressed = new();

    /// <summary>
    /// False while no combatant state has arrived.
    /// </summary>
    private bool LocalPlayerDead => _combatant?.Dead == true;
    /// <summary>
    /// Guid.Empty until a homestead snapshot names the local character.
    /// </summary>
    private Guid Self => _homesteadSnapshot?.LocalCharacterId ?? Guid.Empty;
    /// <summary>
    /// Milliseconds since the engine started, the clock every schedule and pending command here
    /// uses.
    /// </summary>
    private long Now => (long)Time.GetTicksMsec();

    public override void _Ready()
    {
        // Settings come from the user command-line args, with environment variables as the lookup
        // for the rest.
        _settings = ClientSettings.Parse(OS.GetCmdlineUserArgs(), System.Environment.GetEnvironmentVariable);
        role = _settings.CombatRole;
        ControlBindings.Configure();
        // Art capture and character review are standalone scenes: the method returns before any
        // screen, route or connection exists, so _Process stops at its null checks.
        if (_settings.ArtCapture) { AddChild(new ArtTestScene { Name = "ArtTestScene" }); return; }
        if (_settings.CharacterVerify) { AddChild(new CharacterReview { Name = "CharacterReview" }); return; }
        CreateScreens();
        Route();
        // The hello offers the client's current version, not the selected one, since no server
        // hello has arrived yet on this connection.
        Multiplayer.ConnectedToServer += () => RpcId(1, MethodName.ReceiveEnvelope, _router.Wrap(
            new ClientHello(HandshakeProtocol.CurrentVersion, ClientBuildId, Guid.NewGuid(), _resumeToken, _authToken)));
        // A failed connect and a dropped connection both go to the reconnect schedule.
        Multiplayer.ConnectionFailed += ConnectionLost;
        Multiplayer.ServerDisconnected += ConnectionLost;
        // Preview mode never connects; a combat sync directory connects without signing in;
        // otherwise the sign-in flow supplies the token first.
        if (_settings.PreviewDirectory is { } directory) RunEncounterPreviewsAsync(directory);
        else if (_settings.CombatSyncDirectory is not null) Connect();
        else SignIn();
    }

    /// <summary>The world view with the actor node it looks up, the HUD with its named labels, and every screen.</summary>
    private void CreateScreens()
    {
        // The actor view lives inside the world view so it draws in world space.
        _worldView = new WorldView { Name = "WorldView" };
        _worldView.AddChild(_actors = new ActorView { Name = "ActorView" });
        AddChild(_worldView);
        _hud = new WorldHud { Name = "WorldHud" };
        // These labels and backdrops are added by name so the HUD can find them.
        foreach (var name in new[] { "WorldSummary", "InventorySummary", "StatusText", "HelpText" })
            _hud.AddChild(new Label { Name = name });
        foreach (var name in new[] { "TopBackdrop", "StatusBackdrop", "HelpBackdrop" })
            _hud.AddChild(new ColorRect { Name = name, Color = new Color(0, 0, 0, 0.5f) });
        AddChild(_hud);
        _hud.AttachTutorial(LoadTutorial());

        _inventory = new InventoryScreen
        {
            SendHut = command => Send(command, Watch(command.OperationId, command.Action == "make" ? TutorialStep.Craft : null)),
            SelectHotbar = slot => Send(new HutCommand(Guid.NewGuid(), "select", Slot: slot)),
            SendWorkshop = (mode, command) => Send(new WorkshopRequest(_selectedProtocol, mode, command), command.OperationId),
            Transfer = (operation, container, action, item, quantity, revision) => Send(new TransferContainerStackRequest(
                _selectedProtocol, Watch(operation, action == (byte)ContainerActionKind.Deposit ? TutorialStep.Store : null), container, action, item,
                _inventory.Chest?.Contents.FirstOrDefault(s => s.DefinitionId == item)?.ContentVersion ?? 1, quantity, revision), operation),
            Claim = operation => PlayerTile() is { } tile && _homesteadSnapshot is { } home && Send(new CreateClaimRequest(_selectedProtocol,
                operation, new TileRectangle(tile.X - home.DefaultClaimWidthTiles / 2, tile.Y - home.DefaultClaimHeightTiles + 1,
                    home.DefaultClaimWidthTiles, home.DefaultClaimHeightTiles)), operation),
            SetRole = (operation, target, claimRole) => _homesteadSnapshot is { } home
                && ClaimContexts.At(home, PlayerTile()) is { ClaimId: var claim, PermissionRevision: var revision } && claim != Guid.Empty
                && Send(new ChangeClaimRoleRequest(_selectedProtocol, operation, claim, target, claimRole, revision), operation),
            ShareChest = (operation, container, target, access) => Send(new SetContainerAccessRequest(_selectedProtocol, operation,
                target, container, access, _inventory.Chest?.Revision ?? 0), operation),
            PlayerTile = PlayerTile,
        };
        AddChild(_inventory);

        // The item and ability catalogs are loaded once here and shared by the loadout, crafting
        // and character screens.
        var items = ItemCatalog.LoadDefault();
        var abilities = AbilityCatalog.LoadDefault();
        _loadout = new LoadoutPanelModel(abilities, _disciplines);
        _crafting = new CraftingPanelModel(items, MaterialCatalog.LoadDefault());
        AddChild(new CharacterScreen(_disciplines, _loadout, _equipment, _inspect, _details, abilities, _crafting, new CharacterScreen.Hooks(
            Bag: () => _inventory.State?.Slots.Where(c => c is not null && c.InstanceId != Guid.Empty)
                .Select(c => (c.InstanceId, _details.Find(c.InstanceId)?.Name)).ToArray() ?? [],
            OnlinePlayers: OnlinePlayers,
            RequestDetails: wanted =>
            {
                // Only the ids the cache lacks are asked for, and nothing is sent when all are
                // cached or a details request is already pending.
                var missing = _details.Missing(wanted);
                var operation = Guid.NewGuid();
                if (missing.Count > 0 && _detailRequests.TryBegin("details", operation, Now))
                    Send(new ItemDetailsRequest(_selectedProtocol, missing));
            },
            SendLoadout: slots => Begin(_loadout.Pending, "loadout", operation => new LoadoutSetRequest(_selectedProtocol, operation, slots)),
            SendEquip: (item, slot) => Begin(_equipment.Pending, "equip", operation => new EquipRequest(_selectedProtocol, operation, item, slot)),
            SendUnequip: slot => Begin(_equipment.Pending, "equip", operation => new UnequipRequest(_selectedProtocol, operation, slot)),
            SendInspect: target => Send(new InspectRequest(_selectedProtocol, target)),
            RequestRecipeBook: (page, kind) => Send(new RecipeBookRequest(_selectedProtocol, page, kind)),
            SendCraft: action => Begin(_crafting.Pending, "craft", operation =>
                new CraftRequestMessage(_selectedProtocol, operation, action.Action, action.Id, action.Rarity, action.StationId)))));

        // The chat hook ignores Send's result; social commands and chat lines are sent without an
        // operation id, so neither waits in the outbox.
        _chat = new ChatBox(new ChatBox.Hooks(input => _ = input.Kind == ChatInputKind.Social
            ? Send(new SocialCommandRequest(_selectedProtocol, input.Command!, input.Target!))
            : Send(new ChatSendRequest(_selectedProtocol, input.Channel, input.Text, input.Emote, input.Target))));
        AddChild(_chat);
        AddChild(new EncounterHud(_party, _encounter, _rewards, new EncounterHud.Hooks(
            Self: () => Self,
            OnlinePlayers: OnlinePlayers,
            SendParty: (kind, party, target, encounter, operation) =>
            {
                // The party panel supplies the operation id, and it is returned so the panel can
                // match the result.
                Send(new PartyCommandRequest(_selectedProtocol, operation, kind, party, target, encounter), operation);
                return operation;
            },
            SendClaim: run => _rewards.BeginClaim(run, Now) && Send(new RewardClaimRequest(_selectedProtocol, run)))));
        AddChild(new RealmBoardScreen(_realmBoard, new RealmBoardScreen.Hooks(() => Send(new RealmBoardRequest(_selectedProtocol)))));
        AddChild(new ControlsScreen());
        // Both maps sit on their own canvas layer; the full map starts hidden and the minimap
        // starts shown.
        var maps = new CanvasLayer { Name = "Maps", Layer = 23 };
        _map = new MapView { Name = "Map", Position = new Vector2(120, 40), Size = new Vector2(400, 280), Visible = false };
        _minimap = new MapView { Name = "Minimap", Minimap = true, Position = new Vector2(560, 290), Size = new Vector2(76, 66) };
        maps.AddChild(_map);
        maps.AddChild(_minimap);
        AddChild(maps);
        AddChild(_cursor = new CursorView { Name = "Cursor" });
    }

    /// <summary>
    /// Empty until a homestead snapshot arrives.
    /// </summary>
    private IReadOnlyList<(Guid Id, string Name)> OnlinePlayers() =>
        _homesteadSnapshot?.OnlineActors.Select(a => (a.CharacterId, a.DisplayName)).ToArray() ?? [];

    /// <summary>
    /// Null until a session has built the prediction.
    /// </summary>
    private WorldTileCoordinate? PlayerTile() => _movementPrediction is null ? null : TileAt(_movementPrediction.PredictedState.Position);

    /// <summary>The tile that holds a movement position.</summary>
    private static WorldTileCoordinate TileAt(FixedVector2 position) =>
        WorldTileCoordinate.FromMovementPosition(position.XMicroPixels, position.YMicroPixels);

    /// <summary>Sends a request with a fresh operation id once its panel's pending key is free.</summary>
    private bool Begin<T>(PendingCommands pending, string key, Func<Guid, T> request)
    {
        // If sending fails (no session or no connection), the pending key is released again so the
        // panel can retry instead of staying blocked.
        var operation = Guid.NewGuid();
        if (!pending.TryBegin(key, operation, Now)) return false;
        if (Send(request(operation), operation)) return true;
        pending.Resolve(operation);
        return false;
    }

    private void SignIn()
    {
        _signIn = new SignInScreen { Name = "SignIn" };
        CancellationTokenSource? cancel = null;
        // Each sign-in attempt gets its own cancellation source for the cancel button and a
        // three-minute timeout.
        _signIn.DiscordRequested += async () =>
        {
            cancel = new CancellationTokenSource();
            _signIn.Show(SignInPhase.WaitingForBrowser);
            using var http = new System.Net.Http.HttpClient();
            var outcome = await DiscordSignInFlow.SignInAsync(http, _settings.SignInUrl, url => OS.ShellOpen(url) == Error.Ok,
                TimeSpan.FromMinutes(3), (name, details) => StructuredLog.Write("info", name, _correlationId, details), cancel.Token);
            if (!outcome.Ok) { _signIn.Show(outcome.Cancelled ? SignInPhase.Cancelled : SignInPhase.Failed, outcome.Failure); return; }
            _signIn.Show(outcome.NewAccount ? SignInPhase.AccountCreated : SignInPhase.WelcomeBack);
            _authToken = outcome.Token;
            // Clearing _closing lets the reconnect schedule work again after an earlier refusal
            // had stopped it.
            _closing = false;
            Connect();
        };
        _signIn.CancelRequested += () => cancel?.Cancel();
        _signIn.QuitRequested += () => GetTree().Quit();
        AddChild(_signIn);
    }

    private void Connect()
    {
        // A previous peer is closed before a new one replaces it.
        _peer?.Close();
        _peer = new ENetMultiplayerPeer();
        // Zero attempts means a first connection, any later one shows as reconnecting.
        _hud.SetConnection(_reconnect.Attempts == 0 ? ConnectionCue.Connecting : ConnectionCue.Reconnecting);
        // A client that cannot even be created counts as a lost connection, so the reconnect
        // schedule handles it.
        if (_peer.CreateClient(_settings.Host, _settings.Port) != Error.Ok) { ConnectionLost(); return; }
        Multiplayer.MultiplayerPeer = _peer;
    }

    private void ConnectionLost()
    {
        // Cleared first so no request goes out until the next handshake, even when closing.
        _sessionId = "";
        if (_closing) return;
        // A failure while an attempt is still connecting counts against the schedule; a loss from
        // an open session starts a new one.
        if (_reconnect.Phase == ReconnectPhase.Connecting) _reconnect.AttemptFailed(Now);
        else _reconnect.Lost(Now);
        _hud.SetConnection(_reconnect.Phase == ReconnectPhase.GaveUp ? ConnectionCue.Offline : ConnectionCue.Reconnecting);
    }

    /// <summary>The one RPC, both ways: the server calls it with each envelope it pushes, the client with each request.</summary>
    [Rpc(MultiplayerApi.RpcMode.AnyPeer, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    private void ReceiveEnvelope(string envelope)
    {
        // Godot gives the server peer id 1, so envelopes from any other peer are dropped.
        if (Multiplayer.GetRemoteSenderId() != 1) return;
        try
        {
            // Unhandled envelopes are logged by their first 96 characters; a 300-character
            // envelope logs characters 0 to 95.
            if (!_router.Dispatch(envelope)) StructuredLog.Write("warn", "message_unhandled", _correlationId, new { envelope = envelope[..Math.Min(96, envelope.Length)] });
        }
        catch (Exception error) when (error is JsonException or ArgumentException)
        {
            StructuredLog.Write("warn", "message_rejected", _correlationId, new { error = error.Message });
        }
    }

    /// <summary>A client's "client_exit" tells the server it leaves on purpose; the server's tells the client not to come back.</summary>
    [Rpc(MultiplayerApi.RpcMode.AnyPeer, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    private void ReceiveDisconnectNotice(string reason)
    {
        if (Multiplayer.GetRemoteSenderId() != 1) return;
        StructuredLog.Write("info", "disconnect_notice", _correlationId, new { reason });
        // Marking the session as closing stops ConnectionLost from scheduling a reconnect.
        _closing = true;
        _hud.SetConnection(ConnectionCue.Offline);
        _inventory.ShowStatus(ServiceText.Explain(reason), 10);
    }

    /// <summary>
    /// The message type name comes from the static type T, not the runtime type of the value.
    /// </summary>
    private bool Send<T>(T message, Guid operation = default) =>
        SendRaw(MessageRouter.TypeName(typeof(T)), ProtocolCodec.Serialize(message), operation);

    /// <summary>Sends once the session is ready; a request with an operation id waits in the outbox for its answer.</summary>
    private bool SendRaw(string messageType, string payload, Guid operation = default)
    {
        // Requires both a session id from the handshake and a connected peer; callers rely on the
        // false result to roll back their pending state.
        if (_sessionId == "" || _peer?.GetConnectionStatus() != MultiplayerPeer.ConnectionStatus.Connected) return false;
        RpcId(1, MethodName.ReceiveEnvelope, _router.Wrap(messageType, payload));
        // Recorded after the RPC so answered operations can be resolved and unanswered ones
        // replayed after a reconnect.
        _outbox.Record(operation, messageType, payload, Now);
        return true;
    }

    private void Answered(Guid? operation)
    {
        // A null id from a response without a result leaves the outbox untouched.
        if (operation is { } id) _outbox.Resolve(id);
    }

    /// <summary>Each pushed message type and where it goes.</summary>
    private void Route()
    {
        // The two handshake messages are routed by name with their own deserializers rather than
        // by message type.
        _router.On("server_hello", payload => Accept(HandshakeProtocol.DeserializeServerHello(payload)));
        _router.On("session_ready", payload => Begin(HandshakeProtocol.DeserializeSessionReady(payload)));
        _router.On<SessionResumeMessage>(m => _resumeToken = m.Token);
        // Before a session exists the prediction is null; the correction is still kept.
        _router.On<StateCorrection>(m => { _movementState = m; _movementPrediction?.Reconcile(m); });
        // Max keeps the remote clock from moving backwards when an older snapshot arrives after
        // the local estimate.
        _router.On<WorldMovementSnapshot>(m => { _remoteActors.AddSnapshot(m); _remoteTick = Math.Max(_remoteTick, m.ServerTick); });
        _router.On<TerrainChunkSnapshotMessage>(m => _terrain?.ApplySnapshot(m.ToDomainSnapshot()));
        _router.On<TerrainDeltaMessage>(m => _terrain?.ApplyDelta(m.ToDomainDelta()));
        _router.On<HomesteadRegionSnapshotMessage>(m => { _homesteadSnapshot = m; _inventory.PresentHomestead(m); });
        _router.On<ContainerRegionSnapshotMessage>(m => { _worldView.Containers = m.Containers; _inventory.PresentContainers(m.Containers); });
        // Each result that carries an operation id resolves that id in the outbox before the
        // screen sees the result, so it is not replayed.
        _router.On<ContainerCommandResultMessage>(m => { Answered(m.OperationId, m.Accepted); _inventory.PresentContainerResult(m); });
        _router.On<HomesteadCommandResultMessage>(m => { Answered(m.OperationId); _inventory.PresentClaimResult(m); });
        _router.On<HutResponse>(m => { Answered(m.Result?.OperationId, m.Result?.Accepted == true); Present(m); });
        _router.On<WorkshopResponse>(m => { Answered(m.Result?.OperationId); _inventory.PresentWorkshop(m.State, m.Preview, m.Result, m.Error); });
        _router.On<AttackResultMessage>(m => { Answered(m.OperationId); _cursor.Feedback(m.Accepted, ServiceText.Explain(m.RejectionCode)); });
        _router.On<CombatSnapshotMessage>(Present);
        _router.On<CombatantStateMessage>(m =>
        {
            _combatant = m;
            _worldView.Combat.LocalStamina = (m.Stamina, m.MaximumStamina);
            _worldView.Combat.LocalHealth = (m.Health, m.MaximumHealth, m.Dead);
            _hud.SetVitals(m.Health, m.MaximumHealth, m.Dead, m.Stamina, m.MaximumStamina);
        });
        _router.On<HazardStateMessage>(m => { _worldView.HazardState = m; _hud.SetHazardNotice(HazardNotice(m)); });
        // The receive time is kept in seconds for the boss view.
        _router.On<BossStateMessage>(m => { _boss = m; _bossReceivedAt = Now / 1000.0; });
        _router.On<WorldDropSnapshot>(m => _worldView.Drops.Present(m));
        _router.On<MapStateMessage>(m => { _map.Show(m); _minimap.Show(m); });
        _router.On<ChatLineMessage>(m => _chat.AddLine(m.IsEmote ? $"* {m.From} {m.Text}" : $"[{m.Channel}] {m.From}: {m.Text}"));
        // A count of zero or less clears the floor notice.
        _router.On<FloorClearNoticeMessage>(m => _hud.SetFloorNotice(m.SecondsLeft > 0 ? $"The floor clears in {m.SecondsLeft} s" : ""));
        _router.On<DisciplineStateMessage>(_disciplines.Update);
        _router.On<LoadoutStateMessage>(_loadout.Update);
        _router.On<LoadoutSetResultMessage>(m => { Answered(m.OperationId); _loadout.Resolve(m); });
        _router.On<EquipmentStateMessage>(m => { _equipment.Update(m); _details.Update(m); });
        _router.On<EquipResultMessage>(m => { Answered(m.OperationId); _equipment.Resolve(m); });
        // Any details answer frees the details key, even if it covers only some of the asked ids.
        _router.On<ItemDetailsMessage>(m => { _detailRequests.Clear(); _details.Update(m); });
        _router.On<InspectMessage>(_inspect.Update);
        _router.On<RecipeBookMessage>(_crafting.Update);
        _router.On<CraftResultMessage>(m => { Answered(m.OperationId); _crafting.Resolve(m); });
        _router.On<PartyStateMessage>(m => _party.Update(m, Self));
        _router.On<PartyCommandResultMessage>(m => { Answered(m.OperationId); _party.Resolve(m); });
        _router.On<MineSnapshotMessage>(Present);
        _router.On<RewardClaimResultMessage>(_rewards.Resolve);
        _router.On<RealmBoardMessage>(m => _realmBoard.Update(m, Now));
        RouteWorld();
    }

    private void Accept(ServerHello hello)
    {
        // A refused hello ends the session for good: _closing blocks reconnects and the sign-in
        // screen shows the reason.
        if (!hello.Accepted)
        {
            StructuredLog.Write("warn", "handshake_rejected", _correlationId, new { hello.RejectionCode });
            _closing = true;
            _hud.SetConnection(ConnectionCue.Offline);
            _signIn?.Show(SignInPhase.Failed, ServiceText.Explain(hello.RejectionCode!));
            return;
        }
        // The selected version goes to the router and into every later request; the session id
        // here is what lets SendRaw send.
        _selectedProtocol = hello.SelectedProtocol!;
        _router.Version = _selectedProtocol;
        _sessionId = hello.SessionId!;
    }

    /// <summary>The session is ready: prediction starts at the spawn, and the requests sent before a lost connection go again.</summary>
    private void Begin(SessionReady ready)
    {
        // Movement settings from the server replace the defaults; their rate also drives the new
        // step accumulator below.
        _movement = ready.MovementSettingsJson is { } json ? MovementSettings.Deserialize(json) : MovementSettings.Default;
        _terrain = ready.WorldScope is { } scope ? new TerrainClientWorld(scope) : null;
        _interestCenter = null;
        // Without a world scope there is no terrain, and movement collides against the development
        // arena instead.
        var collision = _terrain is { } terrain ? MovementCollisionWorld.TerrainTiles(terrain.IsSolidTile) : MovementCollisionWorld.DevelopmentArena();
        var spawn = MovementState.AtSpawn(_movement);
        // A server spawn overrides the default only when X is given; Y is then read as present.
        if (ready.SpawnPositionXMicroPixels is { } x) spawn = spawn with { Position = new FixedVector2(x, ready.SpawnPositionYMicroPixels!.Value) };
        _arrivedAtX = spawn.Position.XMicroPixels;
        _movementPrediction = new ClientMovementPrediction(_movement, collision, _selectedProtocol, spawn, ready.ServerTick) { Dodge = CombatRules.Dodge };
        _steps = new FixedStepAccumulator(_movement.SimulationHz);
        // Remote snapshots from the old session are dropped and the remote clock restarts at the
        // server's tick.
        _remoteActors.Clear();
        _remoteTick = ready.ServerTick;
        _router.ObservedServerTick = ready.ServerTick;
        // The reconnect schedule resets so a later loss starts over.
        _reconnect.Connected();
        _hud.SetConnection(ConnectionCue.Online);
        _signIn?.Close();
        _signIn = null;
        // Requests still unanswered from before the loss are sent again without an operation id,
        // before the map request.
        foreach (var entry in _outbox.TakeForReplay(Now).Entries) SendRaw(entry.Rpc, entry.Payload);
        Send(new MapRequest(_selectedProtocol));
        // The combat smoke run starts on the first ready session only; later reconnects skip it.
        if (_settings.CombatSyncDirectory is not null && !_smokeStarted) { _smokeStarted = true; RunCombatSmokeAsync(); }
    }

    private void Present(CombatSnapshotMessage snapshot)
    {
        _worldView.Combat.Present(snapshot);
        _combatHits.AddRange(snapshot.Hits);
        // A hit by this session's own attack completes the Fight tutorial step.
        if (snapshot.Hits.Any(h => h.AttackerSessionId == _sessionId)) _hud.Tutorial?.Complete(TutorialStep.Fight);
        foreach (var hit in snapshot.EnemyHits ?? [])
        {
            _enemyHits.Add(hit);
            // Only enemy hits on this session's player show the local hit effect; all are kept for
            // the smoke checks.
            if (hit.PlayerSessionId == _sessionId) _worldView.Combat.LocalPlayerHit(hit.Damage, hit.Dodged);
        }
        // Own actions are skipped since the local player animates them already; the aim's sign
        // picks the facing.
        foreach (var action in snapshot.Actions.Where(a => a.AttackerSessionId != _sessionId))
            _worldView.PlayRemoteAction(action.AttackerSessionId, StrikeClip(action.Kind), Math.Sign(action.AimX));
        // A goblin state is recorded only when it differs from the last: snapshots with idle,
        // idle, chase record idle then chase.
        if (snapshot.Targets.FirstOrDefault(t => t.TargetId == GoblinId) is { AiState.Length: > 0 } goblin
            && (_goblinStates.Count == 0 || _goblinStates[^1].State != goblin.AiState))
            _goblinStates.Add((goblin.AiState, goblin.StateTick));
    }

    /// <summary>
    /// A mine snapshot feeds the encounter HUD; the one that ends a run records its result, and only a cleared run is
    /// eligible: its rewards are the lines of the claim's result.
    /// </summary>
    private void Present(MineSnapshotMessage snapshot)
    {
        // Names are keyed by the character id in "N" format, matching the ids the snapshot
        // carries.
        var names = _party.State?.Members.ToDictionary(m => m.CharacterId.ToString("N"), m => m.DisplayName) ?? new Dictionary<string, string>();
        // Worked out before Update replaces the snapshot: true when the previous snapshot already
        // ended this same run, so a repeated final snapshot does not finish the rewards twice.
        var finished = _encounter.Snapshot is { Outcome: not 0 } last && last.RunId == snapshot.RunId;
        _encounter.Update(snapshot, Self, names);
        if (snapshot.Outcome == 0 || finished) return;
        _rewards.Finish(new RewardPanelModel.RunResult(snapshot.RunId, snapshot.Outcome,
            snapshot.Outcome == (byte)Simulation.Group.MineOutcome.Completed), []);
    }

    /// <summary>
    /// Input becomes predicted movement, one command per fixed step; remote actors are drawn a few ticks behind the
    /// server; a lost connection is retried on the reconnect schedule.
    /// </summary>
    public override void _Process(double delta)
    {
        // After a disconnect notice with a quit time set, the client closes and quits once that
        // time is reached.
        if (_closing && _disconnectAtMilliseconds > 0 && Now >= _disconnectAtMilliseconds) { _peer?.Close(); GetTree().Quit(); return; }
        // A due retry connects again; once the schedule gives up, the HUD keeps showing offline.
        if (_reconnect.Due(Now)) Connect();
        else if (_reconnect.Phase == ReconnectPhase.GaveUp) _hud.SetConnection(ConnectionCue.Offline);
        // Nothing below runs before a session has built the prediction, or in the modes that never
        // create the world view.
        if (_settings is null || _worldView is null || _movementPrediction is null) return;
        // The map toggle is ignored while chat has focus; opening the map asks for fresh map
        // state.
        if (Input.IsActionJustPressed("toggle_map") && !_chat.Typing)
        {
            _map.Visible = !_map.Visible;
            if (_map.Visible) Send(new MapRequest(_selectedProtocol));
        }
        // Presses are caught every frame, even frames in which no step runs, so a short tap
        // between steps is not lost.
        _pressed.UnionWith(SteppedActions.Where(action => Input.IsActionJustPressed(action)));
        // The frame's delta is converted to microseconds; a 0.0167 s frame becomes 16 700 µs, and
        // the accumulator returns how many fixed steps are due.
        var ticks = _steps.ConsumeElapsedMicroseconds((long)(delta * 1_000_000), 5);
        // Steps stop as soon as the session id is emptied, even in the middle of a frame.
        for (var i = 0; i < ticks && _sessionId != ""; i++) Step();
        // Presses are kept when no step ran this frame, so the next frame's step still reads them.
        if (ticks > 0) _pressed.Clear();
        // The remote clock runs in ticks: a 0.016 s frame at 60 Hz adds 0.96 of a tick.
        _remoteTick += delta * _movement.SimulationHz;
        var position = _movementPrediction.PredictedState.Position;
        UpdateInterest(position);
        var state = _movementPrediction.PredictedState;
        var mouseTarget = UpdateWorld(position);
        // Remote actors are drawn at the remote tick minus the interpolation delay; velocity is
        // converted from micro-pixels to pixels.
        _worldView.Present(_terrain!, _homesteadSnapshot!, _inventory.Chest!, position, true, _remoteActors,
            _remoteTick - _remoteActors.InterpolationDelayTicks, _sessionId, mouseTarget,
            new CharacterMotion(state.Velocity.XMicroPixels / 1_000_000f, state.Velocity.YMicroPixels / 1_000_000f, state.IsGrounded),
            _movement.ColliderHeightPixels / 2f);
        if (_boss is not null) _worldView.Bosses.Present(position, _boss, _worldView.Combat.Targets, _bossReceivedAt, Now / 1000.0);
        _hud.InventoryOpen = _inventory.IsOpen;
        var held = Holdings(_inventory.State);
        _hud.Present(new WorldHudSnapshot(_selectedProtocol, _terrain?.Scope!, _terrain!, position, mouseTarget, _homesteadSnapshot is not null,
            held.GetValueOrDefault("dirt"), held.GetValueOrDefault("stone"), held.GetValueOrDefault("iron_ore"), _terrain is null ? "No terrain in this region." : $"Terrain chunks {_terrain.Cache.Count}", _homesteadSnapshot is null ? "" : $"Claims {_homesteadSnapshot.Claims.Count}"));
        // The claim context is worked out each frame from the tile under the predicted player.
        if (_homesteadSnapshot is not null) SetClaimContext(ClaimContexts.At(_homesteadSnapshot, PlayerTile()));
    }

    private void Step()
    {
        // While typing, movement and held keys read as idle, so chat input never moves the player.
        var typing = _chat.Typing;
        var axis = typing ? 0 : Input.GetAxis("move_left", "move_right");
        var jump = Pressed("jump");
        var jumpHeld = !typing && Input.IsActionPressed("jump");
        // Dropping through a platform needs down held together with a fresh jump press.
        var drop = !typing && Input.IsActionPressed("move_down") && jump;
        if (_walkTargetX is { } goal)
        {
            var remaining = goal - _movementPrediction.PredictedState.Position.XMicroPixels;
            // Within 4 000 000 micro-pixels, a quarter of a 16-pixel tile, the walk counts as
            // arrived and the target is cleared.
            if (Math.Abs(remaining) < 4_000_000) _walkTargetX = null;
            axis = _walkTargetX is null ? 0 : Math.Sign(remaining);
            // A scripted walk overrides the keys and jumps only while grounded and still walking.
            jump = jumpHeld = _walkJump && _walkTargetX is not null && _movementPrediction.PredictedState.IsGrounded;
        }
        if (axis != 0) _facing = Math.Sign(axis);
        // A forced smoke dodge sets its own direction; a dodge key press uses the last facing.
        var dodge = _smokeDodgePending != 0 ? _smokeDodgePending : Pressed("dodge") ? _facing : 0;
        _smokeDodgePending = 0;
        // The local gate: a dodge is sent only with the stamina for it and once the last one is past its interval.
        if (dodge != 0 && !_smokeDodgeSkipsLocalGate && (_combatant is not { } combatant || combatant.Stamina < CombatRules.Dodge.StaminaCost
            || _movementPrediction.PredictedTick - (combatant.LastDodgeStartTick ?? long.MinValue / 2) < CombatRules.Dodge.MinimumIntervalTicks))
            dodge = 0;
        // Inside a mine run the step goes to the run as input and no movement is predicted
        // locally.
        if (_encounter.Active) { SendMineInput(typing, (int)Math.Round(axis), jump, dodge != 0); return; }
        var predicted = _movementPrediction.TryPredictInput(axis, jump, jumpHeld, drop, dodge);
        // Only commands the prediction accepts are sent, without an operation id, so they never
        // wait in the outbox.
        if (predicted.Accepted) Send(predicted.Command!);
    }

    /// <summary>A key press caught since the last step, taken once; never while the chat line is typed in.</summary>
    private bool Pressed(string action) => _pressed.Remove(action) && !_chat.Typing;

    /// <summary>
    /// Inside a mine run the step goes to the run instead: movement, the held rubble key, an ability slot key and the ally
    /// that the next-ally key last picked.
    /// </summary>
    private void SendMineInput(bool typing, int moveX, bool jump, bool dodge)
    {
        // FirstOrDefault gives 0 when no ability key was pressed; it stops at the first pressed
        // slot, so higher slots pressed in the same step stay caught for a later step.
        var slot = Enumerable.Range(1, 6).FirstOrDefault(n => Pressed($"ability_{n}"));
        if (Pressed("target_next"))
        {
            var allies = _encounter.Frames().Where(f => !f.IsSelf && f.Alive).Select(f => f.Id).ToList();
            // IndexOf gives -1 for no or a vanished choice, so the cycle starts at the first ally;
            // with allies x, y, z, choosing after z wraps to x.
            _mineTarget = allies.Count == 0 ? null : allies[(allies.IndexOf(_mineTarget ?? "") + 1) % allies.Count];
        }
        Send(new MineInputRequest(_selectedProtocol, ++_mineSequence, moveX, jump,
            !typing && Input.IsActionPressed("encounter_interact"), dodge, (byte)slot, _mineTarget));
    }

    /// <summary>Asks for the chunks around the player, and the map again, whenever the player enters another chunk.</summary>
    private void UpdateInterest(FixedVector2 position)
    {
        // Without terrain there is nothing to ask for.
        if (_terrain is null) return;
        var center = TileAt(position).Chunk;
        // Requests go out only when the player's chunk changes, not every frame.
        if (center == _interestCenter) return;
        _interestCenter = center;
        _liquids.Keep(_terrain.SetInterest(center));
        Send(new WorldInterestRequest(_selectedProtocol, Guid.NewGuid(), center, 1));
        Send(new MapRequest(_selectedProtocol));
    }

    /// <summary>
    /// The encounter preview shots: the HUD is fed a staged run in the gallery, at the guardian and at its end with a
    /// reward to claim, one shot each into the directory, then the client quits.
    /// </summary>
    private async void RunEncounterPreviewsAsync(string directory)
    {
        // The shots run against the screens CreateScreens built; no connection exists in this
        // mode.
        Directory.CreateDirectory(directory);
        // Single needs exactly the one encounter HUD that CreateScreens added.
        var hud = GetChildren().OfType<EncounterHud>().Single();
        var version = HandshakeProtocol.CurrentVersion;
        Guid run = Guid.NewGuid(), me = Guid.NewGuid(), ally = Guid.NewGuid(), third = Guid.NewGuid();
        var names = new Dictionary<string, string> { [me.ToString("N")] = "You", [ally.ToString("N")] = "Brann", [third.ToString("N")] = "Ysolde" };
        // The telegraph's later ticks are offsets from the tick given, so each stage can place it
        // in its own time.
        MineTelegraphMessage Slam(long tick) => new("stone_guardian", "slam", 0, 2250, 0, 48, 0, 24, -1, tick, tick + 20, tick + 26, me.ToString("N"));
        _encounter.Update(PreviewMineSnapshot(version, run, me, ally, third, 100, 1, 0, Slam(100),
            [new MineGoblinMessage("cave_goblin_1", 2300, 30, 40)]), me, names);
        await RunEncounterPreviewShotAsync(directory, hud, "gallery");
        _encounter.Update(PreviewMineSnapshot(version, run, me, ally, third, 400, 2, 2, Slam(395), rubble: 2, guardianHealth: 450), me, names);
        await RunEncounterPreviewShotAsync(directory, hud, "guardian");
        var items = ItemCatalog.LoadDefault();
        var loot = PreviewOwnedInstance(DateTimeOffset.UtcNow, "iron_blade", "rare", policy: BindPolicy.Unique, ago: 30);
        // Outcome 1 with a guardian at zero health stages the finished run whose reward the panel
        // offers.
        _encounter.Update(PreviewMineSnapshot(version, run, me, ally, third, 900, 2, 6, Slam(880), outcome: 1, guardianHealth: 0), me, names);
        _rewards.Finish(new RewardPanelModel.RunResult(run, 1, true), [new RewardRow(run, loot.DefinitionId,
            items.DisplayName(items.Find(loot.DefinitionId)!, loot.Rarity) + (loot.Binding.State == BindState.Bound ? " (bound)" : ""), 1, RewardPanelModel.Unclaimed)]);
        await RunEncounterPreviewShotAsync(directory, hud, "rewards");
        GetTree().Quit();
    }

    // ----- the combat smoke run's steps (ClientMain.CombatSmokeRun.cs) -----------------------------------------------------------

    /// <summary>Records a check of the smoke run; a failed one ends the run.</summary>
    private void Check(bool ok, string name, object? detail = null)
    {
        _combatSmokeChecks.Add(new { name, ok, detail });
        // The detail is serialized into the exception message, so the failed check's data shows
        // where the run stops.
        if (!ok) throw new InvalidOperationException($"{name}: {JsonSerializer.Serialize(detail)}");
    }

    /// <summary>
    /// Awaits a one-shot scene tree timer, so it resumes on the main thread after the given
    /// seconds.
    /// </summary>
    private async Task HutDelay(double seconds) =>
        await ToSignal(GetTree().CreateTimer(seconds), SceneTreeTimer.SignalName.Timeout);

    /// <summary>Walks the given number of 16-pixel tiles (negative is left) through the movement loop, jumping on the way if asked.</summary>
    private async Task HutWalk(int tiles, bool jump)
    {
        // Tiles are 16 000 000 micro-pixels each: -3 tiles sets a target 48 pixels to the left.
        _walkTargetX = _movementPrediction.PredictedState.Position.XMicroPixels + tiles * 16_000_000L;
        _walkJump = jump;
        // Step drives the walk; this waits up to 900 frames for it to clear the target, then stops
        // it anyway.
        for (var frame = 0; frame < 900 && _walkTargetX is not null; frame++) await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
        _walkTargetX = null;
        await HutDelay(0.2);
    }

    /// <summary>Selects the hotbar slot that holds the item and gives the server a moment to see it held.</summary>
    private async Task Hold(string item)
    {
        // Only the hotbar slots are searched; -1 when the item is not there or no inventory state
        // exists.
        var slot = _inventory.State?.Slots.Take(HutContent.HotbarSlots).ToList().FindIndex(c => c?.Item == item) ?? -1;
        if (slot < 0) throw new InvalidOperationException($"{item} is not on the hotbar.");
        _inventory.Select(slot);
        await HutDelay(0.3);
    }

    private bool HoldingWeapon() => _inventory.HeldItem == CombatRules.Weapon.RequiredItem;

    private async Task<WorkshopResponse> SmokeRequest(string mode, WorkshopCommand command)
    {
        // The wait is registered before sending so a fast response cannot arrive unobserved.
        var response = _router.Next<WorkshopResponse>();
        if (!Send(new WorkshopRequest(_selectedProtocol, mode, command), command.OperationId)) throw new InvalidOperationException("Not connected.");
        return await response;
    }

    /// <summary>Crafts an iron blade in the given profile at a forge from the held materials: a preview, then its execute.</summary>
    private async Task CraftBlade(string profile)
    {
        var iron = await IngredientOnHandAsync("iron_blade", "gear", 0, "iron_ingot");
        StructuredLog.Write("info", "smoke_blade_materials", _correlationId, new { role, profile, iron });
        var state = (await SmokeRequest("read", new WorkshopCommand(Guid.NewGuid(), "read"))).State;
        // Guid.Empty when the workshop shows no forge.
        var forge = state.Stations.FirstOrDefault(s => s.Kind == "forge")?.StationId ?? Guid.Empty;
        var craft = new WorkshopCommand(Guid.NewGuid(), "craft", state.Revision, "ironblade", profile, StationId: forge);
        var preview = (await SmokeRequest("preview", craft)).Preview;
        Check(preview is { Accepted: true }, $"blade_preview_{profile}", preview);
        // Execute sends the preview's revision and plan fingerprint, tying the craft to the plan
        // just previewed.
        var made = await SmokeRequest("execute", craft with { ExpectedRevision = preview.Revision, PreviewHash = preview.Plan.Fingerprint });
        Check(made.Result is { Accepted: true }, $"blade_crafted_{profile}", made.Result);
        _inventory.PresentWorkshop(made.State, null, null, null);
    }

    /// <summary>The newest recipe of that id in the recipe book's page of the kind.</summary>
    private async Task<RecipeMessage?> FetchRecipeAsync(string recipe, string kind)
    {
        var book = _router.Next<RecipeBookMessage>();
        // Asks for page 0 of the kind; null when not connected or when that page lacks the recipe.
        if (!Send(new RecipeBookRequest(_selectedProtocol, 0, kind))) return null;
        return (await book).Recipes.FirstOrDefault(r => r.Id == recipe);
    }

    /// <summary>Sends an attack (or the given raw payload under its type) and waits for the server's answer.</summary>
    private async Task<AttackResultMessage> Attack(string kind, int x, int y, Guid? operation = null, string? rawJson = null)
    {
        var id = operation ?? Guid.NewGuid();
        var result = _router.Next<AttackResultMessage>();
        // A raw payload goes out under the attack type unchanged, so the server's handling of a
        // hand-made request can be tested.
        var payload = rawJson ?? ProtocolCodec.Serialize(new AttackRequest(_selectedProtocol, id, kind, x, y));
        if (!SendRaw(MessageRouter.TypeName(typeof(AttackRequest)), payload, id)) throw new InvalidOperationException("Not connected.");
        return await result;
    }

    /// <summary>Waits out an accepted action's windup, active and recovery ticks, and a little more for its hits to arrive.</summary>
    private async Task AfterAction(AttackResultMessage result) =>
        await HutDelay((result.Accepted ? result.WindupTicks + result.ActiveTicks + result.RecoveryTicks : 0) / (double)_movement.SimulationHz + 0.15);

    private IReadOnlyList<CombatHitNotice> HitsFor(Guid operation) => _combatHits.Where(h => h.OperationId == operation).ToList();

    private async Task WaitForFile(string path, string what)
    {
        // Polls every 0.1 s up to 1200 times, about two minutes, before timing out.
        for (var n = 0; n < 1200 && !File.Exists(path); n++) await HutDelay(0.1);
        if (!File.Exists(path)) throw new TimeoutException($"Timed out waiting for {what} ({Path.GetFileName(path)}).");
    }

    /// <summary>Both players strike the cave goblin until it falls; both must have hit it.</summary>
    private async Task FightGoblinTogether(string directory)
    {
        // Waits up to 200 polls of 0.1 s for the goblin to appear in the combat targets.
        for (var n = 0; n < 200 && !_worldView.Combat.Targets.ContainsKey(GoblinId); n++) await HutDelay(0.1);
        var goblin = _worldView.Combat.Targets[GoblinId];
        // Integer division truncates toward zero: a goblin 100 pixels right gives 6 tiles, and the
        // walk stops 2 tiles short at 4.
        var tiles = (int)((goblin.XMicroPixels - _movementPrediction.PredictedState.Position.XMicroPixels) / 16_000_000L);
        await HutWalk(tiles - 2 * Math.Sign(tiles), false);
        for (var swing = 0; swing < 60 && !_worldView.Combat.Targets[GoblinId].Defeated; swing++)
        {
            var side = Math.Sign(_worldView.Combat.Targets[GoblinId].XMicroPixels - _movementPrediction.PredictedState.Position.XMicroPixels);
            // Each swing aims toward the goblin's side, left when they overlap exactly, and waits
            // out the attack before the next.
            await AfterAction(await Attack("light", side == 0 ? -1 : side, 0));
        }
        // Files in the shared directory let the two clients wait for each other: each writes its
        // own and waits for the other role's.
        File.WriteAllText(Path.Combine(directory, role + ".goblin"), "1");
        await WaitForFile(Path.Combine(directory, (role == "a" ? "b" : "a") + ".goblin"), "the other player at the goblin");
        // Counts distinct attacking sessions on the goblin; both clients must appear for the check
        // to pass.
        var attackers = _combatHits.Where(h => h.TargetId == GoblinId).Select(h => h.AttackerSessionId).Distinct().Count();
        Check(_worldView.Combat.Targets[GoblinId].Defeated && attackers == 2, "goblin_defeated_together", new { attackers });
    }

    /// <summary>Role b2 is role b's client started again: its session is back and the blade it crafted is still its own.</summary>
    private async Task VerifyReconnect(string directory)
    {
        // The restarted client waits until the first session of player B has written its done
        // file.
        await WaitForFile(Path.Combine(directory, "b.done"), "the first session of player B");
        var state = (await SmokeRequest("read", new WorkshopCommand(Guid.NewGuid(), "read"))).State;
        Check(_sessionId != "", "session_ready_after_reconnect", _sessionId);
        Check(state.Items.Any(i => i.Output.DefinitionId == "ironblade" && i.Output.Profile == "swift"), "crafted_blade_kept_after_reconnect", state.Items);
    }
}
