using System.Text.Json;
using DrareTor.ProjectModel;
using DrareTor.ProjectPackaging;
using DrareTor.Rendering.Core;
using DrareTor.Runtime.Core;

namespace DrareTor.Tests;

public sealed class RuntimeBindingTests
{
    private static RenderNode Node(string id, string? binding = null, string? ownerId = null,
        IReadOnlyList<PropertyBindingDefinition>? bindings = null, IReadOnlyList<HmiEventHandlerDefinition>? events = null,
        IReadOnlyList<RenderComponentCommand>? commands = null)
        => new(id, "Rectangle", 0, 0, 10, 10, 0, "design", binding, null, null, null, string.Empty, "Unknown", ownerId,
            Fill: "#000000", PropertyBindings: bindings, EventHandlers: events, ComponentCommands: commands);

    private static RenderScene Scene(params RenderNode[] nodes) => new("1.0", "main", "Main", 800, 600, 10, nodes);

    private static PropertyBindingDefinition Fill(string tagId, PropertyBindingMode mode, BadQualityPolicy policy = BadQualityPolicy.UseFallback)
        => new() { TargetProperty = "fill", SourceTagId = tagId, Mode = mode, BadQualityPolicy = policy, FallbackValue = "#808080" };

    private static HmiEventHandlerDefinition Click(params HmiActionDefinition[] actions)
        => new() { EventType = HmiEventType.Click, Groups = [new HmiActionGroupDefinition { Id = "g1", Actions = actions.ToList() }] };

    private static HmiActionDefinition Action(HmiActionType type, string target, string value = "")
        => new() { Id = "a1", ActionType = type, Target = target, Value = value };

    [Fact]
    public async Task BoundNodesShowTheLiveValueAndTheirMappedValues()
    {
        using var env = new RuntimeCoreEnvironment();
        TagEngine tags = env.Engine(
            RuntimeCoreEnvironment.Tag("Pump.Speed", TagDataType.Double, "12.5"),
            RuntimeCoreEnvironment.Tag("Pump.Running", TagDataType.Boolean, "true"),
            RuntimeCoreEnvironment.Tag("Tank.Level", TagDataType.Double, "55"),
            RuntimeCoreEnvironment.Tag("Mode", TagDataType.Integer, "2"),
            RuntimeCoreEnvironment.Tag("Status", TagDataType.Integer, "5"));
        await new SimulatorProtocolDriver(tags).StartAsync();

        PropertyBindingDefinition booleanMap = Fill("Pump.Running", PropertyBindingMode.BooleanMap);
        (booleanMap.TrueValue, booleanMap.FalseValue) = ("#00FF00", "#FF0000");
        PropertyBindingDefinition rangeMap = Fill("Tank.Level", PropertyBindingMode.RangeMap);
        rangeMap.RangeRules = [new() { Maximum = 40, Value = "#0000FF" }, new() { Minimum = 40, Maximum = 80, Value = "#00FFFF" }];
        PropertyBindingDefinition valueMap = Fill("Mode", PropertyBindingMode.ValueMap);
        valueMap.ValueRules = [new() { SourceValue = "1", Value = "#111111" }, new() { SourceValue = "2", Value = "#222222" }];
        PropertyBindingDefinition bitMask = Fill("Status", PropertyBindingMode.BitMaskMap);
        bitMask.BitMaskRules =
        [
            new() { Mask = 0b0001, MatchMode = BitMaskMatchMode.AnySet, Value = "#AAAAAA", Priority = 1 },
            new() { Mask = 0b0100, MatchMode = BitMaskMatchMode.AnySet, Value = "#FF00FF", Priority = 2 },
        ];

        RenderScene enriched = RuntimeSceneEnricher.Enrich(Scene(
            Node("speed", binding: "Pump.Speed"),
            Node("pump", bindings: [booleanMap]),
            Node("tank", bindings: [rangeMap]),
            Node("mode", bindings: [valueMap]),
            Node("status", bindings: [bitMask])), tags);

        Assert.Equal(("12.5", "Good"), (enriched.Nodes[0].DisplayValue, enriched.Nodes[0].Quality));
        Assert.Equal(["#00FF00", "#00FFFF", "#222222", "#FF00FF"], enriched.Nodes.Skip(1).Select(node => node.Fill));
    }

    [Fact]
    public void ABadQualitySourceFollowsTheBindingsPolicy()
    {
        using var env = new RuntimeCoreEnvironment();
        TagEngine tags = env.Engine(RuntimeCoreEnvironment.Tag("Pump.Running", TagDataType.Boolean, null));
        tags.Publish("Pump.Running", null, TagQuality.Bad, "No answer");

        RenderScene enriched = RuntimeSceneEnricher.Enrich(Scene(
            Node("fallback", bindings: [Fill("Pump.Running", PropertyBindingMode.Direct)]),
            Node("keep", bindings: [Fill("Pump.Running", PropertyBindingMode.Direct, BadQualityPolicy.KeepLast)]),
            Node("hide", bindings: [Fill("Pump.Running", PropertyBindingMode.Direct, BadQualityPolicy.Hide)]),
            Node("alarm", bindings: [Fill("Pump.Running", PropertyBindingMode.Direct, BadQualityPolicy.AlarmStyle)])), tags);

        Assert.Equal(["fallback", "keep", "alarm"], enriched.Nodes.Select(node => node.Id));
        Assert.Equal(["#808080", "#000000", "#000000"], enriched.Nodes.Select(node => node.Fill));
        Assert.Equal(true, enriched.Nodes[2].Properties!["alarmStyle"]);
    }

    private static (RuntimeActionExecutor Executor, TagEngine Tags, RuntimeValueHub Hub) Executor(RuntimeCoreEnvironment env, RenderScene scene)
    {
        TagEngine tags = env.Engine(
            RuntimeCoreEnvironment.Tag("Pump.Speed", TagDataType.Double, "12.5"),
            RuntimeCoreEnvironment.Tag("Valve.Open", TagDataType.Boolean, "false"));
        new SimulatorProtocolDriver(tags).StartAsync().GetAwaiter().GetResult();
        var manifest = new RuntimePackageManifest("1", "1.0", "plant", "Plant", "main", [], "tags.json", "viewer/index.html", "sha", [], [],
            "hmi-variables.json", null, null, []);
        var package = new RuntimePackage(manifest, new Dictionary<string, byte[]>(), new Dictionary<string, RenderScene> { ["main"] = scene },
            new Dictionary<string, RenderScene>(), tags.Definitions.Values.ToArray(), []);
        var variables = new HmiVariableStore([], env.Store);
        var hub = new RuntimeValueHub(tags, variables, "plant", DateTimeOffset.UtcNow, "1.0", () => 0);
        return (new RuntimeActionExecutor(package, tags, variables, new RuntimeCommandService(tags, []), hub), tags, hub);
    }

    [Fact]
    public async Task AButtonEventWritesTheTagAsAnAuditedChildOperation()
    {
        using var env = new RuntimeCoreEnvironment();
        (RuntimeActionExecutor executor, TagEngine tags, RuntimeValueHub hub) = Executor(env, Scene(
            Node("setpoint", events: [Click(Action(HmiActionType.WriteTag, "Pump.Speed", "$event"), Action(HmiActionType.NavigateScreen, "trend"))])));
        using RuntimeValueHub ownedHub = hub;
        CommandContext context = env.Context(CommandKind.HmiAction, "Click");

        RuntimeActionResult result = await executor.ExecuteAsync(context,
            new RuntimeActionRequest("main", "setpoint", "Click", JsonDocument.Parse("40").RootElement));

        Assert.True(result.Success, result.Error);
        Assert.Equal(HmiActionType.NavigateScreen, Assert.Single(result.ClientActions).ActionType);
        Assert.True(tags.TryGet("Pump.Speed", out TagSample written));
        Assert.Equal(40d, written.Value);
        IReadOnlyList<CommandAuditRecord> child = await env.Store.ReadCommandsAsync(new CommandAuditQuery(Kind: CommandKind.TagWrite));
        Assert.Equal((context.OperationId, CommandStatus.Confirmed), (child[0].ParentOperationId, child[0].Status));
        Assert.Equal(CommandStatus.Confirmed, (await env.StatusesAsync(context.OperationId)).Last());
    }

    [Fact]
    public async Task AnActionNamingAnUnknownTargetIsRefusedWithItsCode()
    {
        using var env = new RuntimeCoreEnvironment();
        (RuntimeActionExecutor executor, _, RuntimeValueHub hub) = Executor(env, Scene(
            Node("button", events: [Click(Action(HmiActionType.SetValue, "Pump.Missing", "1"))]),
            Node("wait", events: [Click(new HmiActionDefinition { Id = "a1", ActionType = HmiActionType.Delay, DurationMs = 10000 })])));
        using RuntimeValueHub ownedHub = hub;
        CommandContext context = env.Context(CommandKind.HmiAction, "Click");

        RuntimeActionResult result = await executor.ExecuteAsync(context, new RuntimeActionRequest("main", "button", "Click"));

        Assert.Equal((false, "UnknownTarget"), (result.Success, result.Code));
        Assert.Equal(CommandStatus.Rejected, (await env.StatusesAsync(context.OperationId)).Last());
        Assert.Equal("ScreenRequired",
            (await executor.ExecuteAsync(env.Context(CommandKind.HmiAction, "Click"), new RuntimeActionRequest(null, "button", "Click"))).Code);

        CommandContext cancelled = env.Context(CommandKind.HmiAction, "Click");
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => executor.ExecuteAsync(cancelled,
            new RuntimeActionRequest("main", "wait", "Click"), new CancellationTokenSource(200).Token));
        Assert.Equal(CommandStatus.Failed, (await env.StatusesAsync(cancelled.OperationId)).Last());
    }

    [Fact]
    public async Task AComponentCommandReachesTheInstancesMappedTag()
    {
        using var env = new RuntimeCoreEnvironment();
        var open = new RenderComponentCommand("Open", "Open", "Action", "None", true, "map-open", false,
            [Action(HmiActionType.WriteTag, "Valve.Open", "true")], "valve");
        (RuntimeActionExecutor executor, TagEngine tags, RuntimeValueHub hub) = Executor(env, Scene(
            Node("valve1", commands: [open]),
            Node("valve1.button", ownerId: "valve1", events: [Click(Action(HmiActionType.InvokeComponentCommand, "Open"))])));
        using RuntimeValueHub ownedHub = hub;

        RuntimeActionResult result = await executor.ExecuteAsync(env.Context(CommandKind.HmiAction, "Click"),
            new RuntimeActionRequest("main", "valve1.button", "Click"));

        Assert.True(result.Success, result.Error);
        Assert.True(tags.TryGet("Valve.Open", out TagSample valve));
        Assert.Equal(true, valve.Value);
    }

    [Fact]
    public async Task AForwardInsideAComponentReachesItsNestedInstance()
    {
        var inner = new ComponentDefinition("compB", "B", 50, 50);
        inner.Commands.Add(new ComponentCommandDefinition("Start"));
        var outer = new ComponentDefinition("compA", "A", 100, 100);
        var nested = new ComponentInstanceNode("inner") { DefinitionId = "compB", Width = 50, Height = 50 };
        nested.CommandMappings["Start"] = new ComponentCommandMappingDefinition { Id = "map-start" };
        nested.CommandMappings["Start"].Actions.Add(Action(HmiActionType.WriteTag, "Valve.Open", "true"));
        var button = new ButtonNode("fwdBtn");
        button.EventHandlers.Add(Click(Action(HmiActionType.InvokeComponentCommand, "forward:inner.Start")));
        outer.Nodes.Add(nested);
        outer.Nodes.Add(button);
        var screen = new ScreenDefinition("main", "Main", 800, 600);
        screen.Nodes.Add(new ComponentInstanceNode("outer") { DefinitionId = "compA", Width = 100, Height = 100 });
        RenderScene scene = new RenderSceneProjector().Project(screen, null,
            new Dictionary<string, ComponentDefinition> { ["compA"] = outer, ["compB"] = inner });

        using var env = new RuntimeCoreEnvironment();
        (RuntimeActionExecutor executor, TagEngine tags, RuntimeValueHub hub) = Executor(env, scene);
        using RuntimeValueHub ownedHub = hub;
        RuntimeActionResult result = await executor.ExecuteAsync(env.Context(CommandKind.HmiAction, "Click"),
            new RuntimeActionRequest("main", "outer.fwdBtn", "Click"));

        Assert.True(result.Success, result.Error);
        Assert.True(tags.TryGet("Valve.Open", out TagSample valve));
        Assert.Equal(true, valve.Value);
    }
}
