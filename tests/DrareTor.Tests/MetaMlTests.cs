/*
 * Checks the MetaML serializers for screens, components and faceplates, and tags. Each round trip
 * parses or builds a model, serializes it, parses the result and serializes again, and requires
 * both written texts to match exactly. The refusal tests require a specific diagnostic code and,
 * for screens, the line where the fault sits.
 */
using DrareTor.MetaML;
using DrareTor.ProjectModel;

namespace DrareTor.Tests;

public sealed class MetaMlTests
{
    private const string Screen = """
        <Screen schemaVersion="1.0" id="main" name="Main" width="800" height="600">
          <Rectangle id="tank" x="10" y="20" width="100" height="200">
            <DynamicBindings>
              <Binding target="fill" source="Plant.Level" mode="RangeMap">
                <Range minimum="0" maximum="50" value="#FF0000" />
              </Binding>
            </DynamicBindings>
          </Rectangle>
          <Text id="label" x="10" y="240" width="100" height="30" text="Level" binding="Plant.Level" />
        </Screen>
        """;

    [Fact]
    public void ScreenParsesWritesAndReadsBackTheSameModel()
    {
        var serializer = new ScreenMetaMlSerializer();
        var parsed = serializer.Parse(Screen);
        Assert.True(parsed.IsSuccess, string.Join("; ", parsed.Diagnostics.Select(d => d.Code + " " + d.Message)));
        var screen = parsed.Value!;
        Assert.Equal(["tank", "label"], screen.Nodes.Select(node => node.Id));
        var binding = Assert.Single(screen.Nodes[0].PropertyBindings);
        Assert.Equal(("fill", "Plant.Level", PropertyBindingMode.RangeMap), (binding.TargetProperty, binding.SourceTagId, binding.Mode));
        Assert.Equal("#FF0000", Assert.Single(binding.RangeRules).Value);

        var written = serializer.Serialize(screen);
        var reread = serializer.Parse(written);
        Assert.True(reread.IsSuccess);
        // The comparison is between two serializer outputs, not against the source text, so the
        // writer may lay the text out differently from Screen as long as it stays stable.
        Assert.Equal(written, serializer.Serialize(reread.Value!));
        Assert.Equal("Plant.Level", Assert.IsType<TextNode>(reread.Value!.Nodes[1]).Binding);
    }

    [Fact]
    public void MalformedOrExecutableScreenIsRefusedWithItsPosition()
    {
        var serializer = new ScreenMetaMlSerializer();
        var broken = serializer.Parse("<Screen schemaVersion=\"1.0\" id=\"main\">\n  <Rectangle id=\"a\"\n</Screen>");
        Assert.False(broken.IsSuccess);
        var error = Assert.Single(broken.Diagnostics);
        Assert.Equal("METAML001", error.Code);
        Assert.Equal(3, error.Line);
        Assert.True(error.Column > 0);

        var script = serializer.Parse(Screen.Replace("source=\"Plant.Level\"", "source=\"alert(1)\""));
        Assert.False(script.IsSuccess);
        Assert.Contains(script.Diagnostics, d => d.Code == "METAML010" && d.Line == 4);
    }

    [Fact]
    public void ComponentAndFaceplateRoundTrip()
    {
        var serializer = new ComponentMetaMlSerializer();
        var component = new ComponentDefinition("pump", "Pump", 80, 60) { FaceplateId = "pump_fp" };
        component.Parameters.Add(new ComponentParameterDefinition("Colour", "body.fill", "#00FF00") { ValueType = ComponentParameterType.Color });
        component.Nodes.Add(new RectangleNode("body") { Width = 80, Height = 60 });
        var faceplate = new FaceplateDefinition("pump_fp", "Pump faceplate", 300, 200) { OpenMode = FaceplateOpenMode.Popup };
        faceplate.Nodes.Add(new RectangleNode("frame") { Width = 300, Height = 200 });

        // A faceplate is a ComponentDefinition, so one serializer handles both. The reparsed value
        // must keep the faceplate type, and it is written with a Faceplate root element.
        foreach (var definition in new ComponentDefinition[] { component, faceplate })
        {
            var written = serializer.Serialize(definition);
            var parsed = serializer.Parse(written);
            Assert.True(parsed.IsSuccess, string.Join("; ", parsed.Diagnostics.Select(d => d.Code + " " + d.Message)));
            Assert.Equal(definition.GetType(), parsed.Value!.GetType());
            Assert.Equal(written, serializer.Serialize(parsed.Value));
        }
        Assert.StartsWith("<Faceplate", serializer.Serialize(faceplate));
    }

    [Fact]
    public void TagsRoundTripAndAlarmLimitsNeedANumericTag()
    {
        var serializer = new TagMetaMlSerializer();
        // This tag exercises unit, Modbus device, address, word order and both alarm limits, which
        // must all survive the round trip.
        var level = new TagDefinition("Plant.Level", TagDataType.Double)
        {
            Unit = "%", Protocol = TagProtocol.ModbusTcp, DeviceId = "plc1", Address = "hr/10",
            LowAlarm = 10, HighAlarm = 90, WordOrder = ModbusWordOrder.LowWordFirst
        };
        // An Integer tag with only a high alarm shows that numeric types other than Double accept
        // alarm limits.
        var count = new TagDefinition("Plant.Count", TagDataType.Integer) { HighAlarm = 5 };
        var written = serializer.Serialize([level, count]);

        var parsed = serializer.Parse(written);
        Assert.True(parsed.IsSuccess, string.Join("; ", parsed.Diagnostics.Select(d => d.Code + " " + d.Message)));
        var reread = parsed.Value!.Single(tag => tag.Id == "Plant.Level");
        Assert.Equal((10d, 90d, ModbusWordOrder.LowWordFirst, "hr/10"), (reread.LowAlarm, reread.HighAlarm, reread.WordOrder, reread.Address));
        Assert.Equal(written, serializer.Serialize(parsed.Value!));

        // A Boolean tag with an alarm limit yields exactly one diagnostic, TAG011.
        var flag = serializer.Parse("<Tags schemaVersion=\"1.0\"><Tag id=\"Plant.Run\" dataType=\"Boolean\" highAlarm=\"1\" /></Tags>");
        Assert.Equal("TAG011", Assert.Single(flag.Diagnostics).Code);
    }
}
