/*
 * Exercises the project model's validator and helpers on small projects built in code. The checks
 * cover ProjectModelValidator on screens and whole projects, pipe routing between component ports,
 * the built-in component library and symbol catalogue, and faceplate context resolution. Screen
 * gives a screen holding one rectangle named box, and Valve places an instance of the built-in
 * valve. Errors keeps only the codes of error-severity diagnostics, so warnings never affect an
 * assertion.
 */
using DrareTor.ProjectModel;

namespace DrareTor.Tests;

public sealed class ProjectModelTests
{
    private static ScreenDefinition Screen(string id = "main")
    {
        var screen = new ScreenDefinition(id, "Main", 1280, 720);
        screen.Nodes.Add(new RectangleNode("box") { X = 10, Y = 10, Width = 100, Height = 60 });
        return screen;
    }

    private static ComponentInstanceNode Valve(string id, double x, double y)
        => new(id) { DefinitionId = IndustrialComponentLibrary.ValveId, X = x, Y = y, Width = 100, Height = 132 };

    private static string[] Errors(IEnumerable<ModelDiagnostic> diagnostics)
        => diagnostics.Where(item => item.Severity == DiagnosticSeverity.Error).Select(item => item.Code).ToArray();

    [Fact]
    public void Validator_reports_screen_and_project_faults()
    {
        // The plain screen is the baseline and must have no errors before any fault is added.
        Assert.Empty(Errors(ProjectModelValidator.Validate(Screen())));

        var duplicated = Screen();
        // A second node also called box repeats an id on one screen, reported as MODEL004.
        duplicated.Nodes.Add(new RectangleNode("box"));
        Assert.Contains("MODEL004", Errors(ProjectModelValidator.Validate(duplicated)));

        var project = new MetaProject("plant", "Plant");
        project.Screens.Add(Screen());
        Assert.Empty(Errors(ProjectModelValidator.Validate(project)));

        // A Modbus unit identifier is one byte, so a UnitId of 300 cannot be sent; the validator
        // reports it as MODEL030.
        project.Connections.Add(new ConnectionDefinition("plc", "PLC", TagProtocol.ModbusTcp) { Host = "127.0.0.1", UnitId = 300 });
        Assert.Contains("MODEL030", Errors(ProjectModelValidator.Validate(project)));
    }

    [Fact]
    public void Two_forwards_to_one_inner_command_are_no_forwarding_cycle()
    {
        var project = new MetaProject("plant", "Plant");
        project.Screens.Add(Screen());
        var pump = new ComponentDefinition("pump", "Pump", 50, 50);
        pump.Commands.Add(new ComponentCommandDefinition("Start"));
        var station = new ComponentDefinition("station", "Station", 100, 100);
        station.Commands.Add(new ComponentCommandDefinition("Start"));
        station.Nodes.Add(new ComponentInstanceNode("pump1") { DefinitionId = "pump", Width = 50, Height = 50 });
        // Two buttons each forward to pump1.Start, so both paths end at the same inner command;
        // the validator must not take that shared target for a forwarding cycle.
        foreach (var id in new[] { "run", "runAgain" })
        {
            var button = new ButtonNode(id);
            button.EventHandlers.Add(new HmiEventHandlerDefinition
            {
                EventType = HmiEventType.Click,
                Groups = [new HmiActionGroupDefinition { Id = "g1", Actions = [new HmiActionDefinition { Id = "a1", ActionType = HmiActionType.InvokeComponentCommand, Target = "forward:pump1.Start" }] }]
            });
            station.Nodes.Add(button);
        }
        project.Components.Add(pump);
        project.Components.Add(station);

        Assert.DoesNotContain("COMPONENT_COMMAND_FORWARDING_CYCLE", Errors(ProjectModelValidator.Validate(project)));
    }

    [Fact]
    public void Process_pipe_routes_between_two_valve_ports()
    {
        var screen = Screen();
        screen.Nodes.Add(Valve("v1", 100, 100));
        screen.Nodes.Add(Valve("v2", 400, 300));
        // The pipe runs from v1's outlet to v2's inlet; v2 sits to the right of and below v1, so
        // the route has to bend.
        var pipe = new ProcessConnectionDefinition("p1", "v1", "outlet", "v2", "inlet");
        screen.Connections.Add(pipe);

        // The resolver looks up component definitions through the delegate it is given, here the
        // built-in library.
        var resolved = ProcessConnectionResolver.Resolve(screen, pipe, id => IndustrialComponentLibrary.Find(id));

        Assert.NotNull(resolved);
        // The valve's outlet is anchored on its right edge and its inlet on its left.
        Assert.Equal(ComponentPortAnchor.Right, resolved.From.Anchor);
        Assert.Equal(ComponentPortAnchor.Left, resolved.To.Anchor);
        Assert.Equal(new ProcessRoutePoint(resolved.From.X, resolved.From.Y), resolved.Route[0]);
        Assert.Equal(new ProcessRoutePoint(resolved.To.X, resolved.To.Y), resolved.Route[^1]);
        // Each segment keeps either X or Y fixed, so the route is made only of horizontal and
        // vertical runs.
        Assert.All(resolved.Segments(), segment => Assert.True(segment.X1 == segment.X2 || segment.Y1 == segment.Y2));
    }

    [Fact]
    public void Process_connection_faults_are_reported_by_the_project_validator()
    {
        var project = new MetaProject("plant", "Plant");
        var screen = Screen();
        screen.Nodes.Add(Valve("v1", 100, 100));
        screen.Nodes.Add(Valve("v2", 400, 300));
        screen.Nodes.Add(Valve("v3", 400, 500));
        // p1 and p2 both leave from v1's outlet, p3 names a drain port the valve does not have,
        // and p4 runs from an inlet into an outlet; the three codes below must all appear among
        // the errors.
        screen.Connections.Add(new ProcessConnectionDefinition("p1", "v1", "outlet", "v2", "inlet"));
        screen.Connections.Add(new ProcessConnectionDefinition("p2", "v1", "outlet", "v3", "inlet"));
        screen.Connections.Add(new ProcessConnectionDefinition("p3", "v2", "drain", "v3", "inlet"));
        screen.Connections.Add(new ProcessConnectionDefinition("p4", "v2", "inlet", "v3", "outlet"));
        project.Screens.Add(screen);

        var errors = Errors(ProjectModelValidator.Validate(project));

        Assert.Contains(ProcessConnectionDiagnostics.PortOccupied, errors);
        Assert.Contains(ProcessConnectionDiagnostics.PortNotFound, errors);
        Assert.Contains(ProcessConnectionDiagnostics.PortIncompatible, errors);
    }

    [Fact]
    public void Builtin_library_and_symbol_catalogue_answer_lookups()
    {
        var valve = IndustrialComponentLibrary.Find(IndustrialComponentLibrary.ValveId);
        Assert.NotNull(valve);
        // The valve's ports come back in the order inlet, outlet.
        Assert.Equal(["inlet", "outlet"], valve.Ports.Select(port => port.Id));
        // An id the library does not hold gives null, while CreateNode below throws for an unknown
        // symbol.
        Assert.Null(IndustrialComponentLibrary.Find("pump_custom"));

        var node = IndustrialSymbolCatalog.CreateNode("valve.gate", "gate1");
        // A node created from a catalogue symbol carries that symbol's path data.
        Assert.Equal(IndustrialSymbolCatalog.Find("valve.gate")!.PathData, node.PathData);
        Assert.Throws<ArgumentException>(() => IndustrialSymbolCatalog.CreateNode("valve.unknown", "x"));
    }

    [Fact]
    public void Faceplate_references_are_checked_against_the_presenting_component()
    {
        var project = new MetaProject("plant", "Plant");
        project.Screens.Add(Screen());
        var pump = new ComponentDefinition("pump", "Pump", 100, 100) { FaceplateId = "pump_face" };
        // The pump offers its faceplate context one parameter, Speed, and one command, Start.
        pump.Parameters.Add(new ComponentParameterDefinition("Speed", "speed.Binding", string.Empty));
        pump.Commands.Add(new ComponentCommandDefinition("Start"));
        var face = new FaceplateDefinition("pump_face", "Pump faceplate", 300, 200);
        // The faceplate binds three context names, and Flow is neither a parameter nor a command
        // of the pump.
        face.Nodes.Add(new TextNode("speed") { Binding = "context.Speed" });
        face.Nodes.Add(new TextNode("flow") { Binding = "context.Flow" });
        face.Nodes.Add(new TextNode("start") { Binding = "context.Start" });
        project.Components.Add(pump);
        project.Faceplates.Add(face);

        var errors = Errors(ProjectModelValidator.Validate(project));

        Assert.Contains("FACEPLATE_CONTEXT_MEMBER_NOT_FOUND", errors);
        Assert.Contains("FACEPLATE_CONTEXT_COMMAND_NOT_FOUND", errors);
        // Resolve gives each context member of an instance a value: a parameter becomes the
        // binding the instance sets for it, and a command becomes the instance id and command
        // name, here p1.Start.
        var values = FaceplateContextSemantics.Resolve(pump, new ComponentInstanceNode("p1") { DefinitionId = "pump", ParameterBindings = { ["Speed"] = "Plant.Pump1.Speed" } });
        Assert.Equal("Plant.Pump1.Speed", values["Speed"]);
        Assert.Equal("p1.Start", values["Start"]);
    }
}
