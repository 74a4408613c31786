/*
 * Builds the fixed list of tools an agent may call against a project, and describes each one as a
 * ProjectAgentTool. Each tool carries a name, an English description and a JSON Schema for its
 * arguments. The private Schema helper turns each raw JSON literal into a standalone JsonElement.
 * Every entry gets a Category of "read", "change-set", "write" or "build". Every "write" entry,
 * and only those, also sets RequiresChangeSet. Descriptions name other tools in the same list
 * (CreateBinding, GetComponents, ArrangeNodes and so on), so renaming a tool also means editing
 * the text of the tools that point to it.
 */
using System.Text.Json;

namespace DrareTor.Agent.Contracts;

/// <summary>
/// Static catalog with no stored state: every tool definition is produced fresh by Build, so
/// callers can never share or change one list.
/// </summary>
public static class AgentToolCatalog
{
    /// <summary>
    /// Parses one schema literal and returns a clone of its root element, so the element does not
    /// depend on the JsonDocument that Parse created. Parse throws JsonException on malformed JSON,
    /// so one broken literal, such as a missing brace, makes every Build call fail rather than only
    /// the affected tool.
    /// </summary>
    static JsonElement Schema(string json) => JsonDocument.Parse(json).RootElement.Clone();

    /// <summary>
    /// Returns a new list on each call, built from a collection expression, so every schema literal
    /// is parsed again each time. Each entry sets its options in an object initializer: Category
    /// always, RequiresChangeSet only on "write" tools. The DeleteEntities description is
    /// interpolated from AgentEntityTypes.Supported, joined with ", ", while its schema's "type"
    /// enum is written out by hand, so the two lists are kept separately. Several schemas put
    /// sample arguments under a top-level "examples" array. Numeric "minimum"/"maximum" bounds (for
    /// example port 1 to 65535, or width 16 to 4096) are stated in the schema text itself.
    /// </summary>
    public static IReadOnlyList<ProjectAgentTool> Build() =>
    [
        new("GetProjectSummary", "Current project identity, size, revision and validation summary. Call this first.",
            Schema("""{"type":"object","properties":{},"additionalProperties":false}""")) { Category = "read" },
        new("GetProjectTree", "The project tree: screens, tags, devices, components and navigation as Studio shows them.",
            Schema("""{"type":"object","properties":{},"additionalProperties":false}""")) { Category = "read" },
        new("SearchProject", "Find entities by name, id, description, category or keywords. A component instance is reported with the definition behind it, so \"another pump like P-101\" resolves to the component to reuse instead of a new drawing.",
            Schema("""{"type":"object","properties":{"query":{"type":"string"},"type":{"type":"string","enum":["tag","screen","component","componentInstance","device","connection","node"]},"limit":{"type":"integer","minimum":1,"maximum":500}},"additionalProperties":false}""")) { Category = "read" },
        new("GetConnections", "All communication channels of the project.",
            Schema("""{"type":"object","properties":{},"additionalProperties":false}""")) { Category = "read" },
        new("GetDevices", "All devices with their channel, host and tag count.",
            Schema("""{"type":"object","properties":{},"additionalProperties":false}""")) { Category = "read" },
        new("GetTags", "Paged tag list with filters, so a 10 000-tag project never has to be read at once.",
            Schema("""{"type":"object","properties":{"deviceId":{"type":"string"},"connectionId":{"type":"string"},"nameContains":{"type":"string"},"writableOnly":{"type":"boolean"},"offset":{"type":"integer","minimum":0},"limit":{"type":"integer","minimum":1,"maximum":2000}},"additionalProperties":false}""")) { Category = "read" },
        new("GetScreen", "One screen with its nodes, geometry, bindings and editable properties.",
            Schema("""{"type":"object","properties":{"screenId":{"type":"string"}},"required":["screenId"],"additionalProperties":false}""")) { Category = "read" },
        new("GetComponents", "Every component a caller can place: this project's own definitions and the platform's built-in industrial library (ProcessLine, Valve, Instrument), with source (builtin|project), category, description, revision, minimum and recommended size, parameters, binding slots, ports, how many instances already use it and which components it is built out of. A binding slot is a semantic input: bind it by NAME (CreateBinding property=\"State\"), never to an internal child id. A project component with editable=true can be changed by an agent (see GetComponent, CreateComponent, DefineComponentInterface). The reply also lists faceplates[] — the operator forms, each with the components that present it (see CreateFaceplate, GetFaceplate, RenderFaceplatePreview). Component type never implies engineering scale, unit, alarm limits or PLC encoding.",
            Schema("""{"type":"object","properties":{},"additionalProperties":false}""")) { Category = "read" },
        new("GetComponent", "One component definition read back as the object it is: its design surface (every internal node with its geometry and its targetable properties), its public interface (parameters, binding slots, process ports, orientation rules), its context members (every name a faceplate may refer to as context.<member>) and its operator commands with the internal control that raises each one, the components it is built out of, how many instances use it and where, the faceplates that present it (with any unresolved reference they have), and the diagnostics about it. This is what an author reads before changing a reusable component, and it is how a nested instance is inspected: the internal nodes of an instance are never public API, the definition's own surface is.",
            Schema("""{"type":"object","additionalProperties":false,"required":["componentId"],"properties":{"componentId":{"type":"string","description":"Component id from GetComponents, for example a project component or builtin_valve_two_way."}}}""")) { Category = "read" },
        new("GetFaceplate", "One faceplate read back in full: its name, description, category, revision, open mode and design size; the components that present it; the interface it may refer to (context members, split into parameters, data slots and commands); what it actually shows (contextBindings) and raises (contextCommands); every reference it makes that cannot be resolved, with the code and the component that does not publish it; its objects with the binding each one carries; and how many instances of the presenting components exist. A faceplate carries no tag and no action of its own: it is one form for every instance.",
            Schema("""{"type":"object","additionalProperties":false,"required":["faceplateId"],"properties":{"faceplateId":{"type":"string","description":"Faceplate id from GetComponents, CreateFaceplate or GetComponent."}}}""")) { Category = "read" },
        new("GetDiagnostics", "Current validation diagnostics of the open project.",
            Schema("""{"type":"object","properties":{},"additionalProperties":false}""")) { Category = "read" },
        new("BeginChangeSet", "Open a private draft. Every write tool writes into this draft, never into the live project.",
            Schema("""{"type":"object","properties":{"description":{"type":"string"}},"additionalProperties":false}""")) { Category = "change-set" },
        new("GetChangeSet", "State, entries and validation report of a change set.",
            Schema("""{"type":"object","properties":{"changeSetId":{"type":"string"}},"additionalProperties":false}""")) { Category = "change-set" },
        new("ValidateChangeSet", "Validate the draft: domain validation and a real package build.",
            Schema("""{"type":"object","properties":{"changeSetId":{"type":"string"}},"additionalProperties":false}""")) { Category = "change-set" },
        new("SubmitChangeSet", "Hand the draft to the engineer for review. Only a human applies it. The engineer sees a human-readable summary of what the project will actually contain, worked out by DrareTor from the change set itself, next to the summary given here. Declare anything not verified in 'limitations' — for example that no Runtime was running, or that a float word order came from a manual rather than from a reading — because an unverified item the engineer can see is worth more than a confident sentence they cannot check.",
            Schema("""{"type":"object","properties":{"changeSetId":{"type":"string"},"summary":{"type":"string"},"limitations":{"type":"array","items":{"type":"string"},"maxItems":20,"description":"What was not verified, in the agent's own words. Shown to the engineer beside DrareTor's own verified summary."}},"additionalProperties":false}""")) { Category = "change-set" },
        new("AbandonChangeSet", "Throw the draft away. The project is untouched.",
            Schema("""{"type":"object","properties":{"changeSetId":{"type":"string"},"summary":{"type":"string"}},"additionalProperties":false}""")) { Category = "change-set" },

        new("CreateConnection", "Create a Modbus TCP or OPC UA channel together with the device that owns it.",
            Schema("""{"type":"object","properties":{"connectionId":{"type":"string"},"name":{"type":"string"},"protocol":{"type":"string","enum":["modbus-tcp","opc-ua","simulator"]},"host":{"type":"string"},"port":{"type":"integer","minimum":1,"maximum":65535},"unitId":{"type":"integer","minimum":1,"maximum":247},"deviceId":{"type":"string"},"deviceName":{"type":"string"},"pollIntervalMs":{"type":"integer","minimum":100,"maximum":60000}},"additionalProperties":false}""")) { Category = "write", RequiresChangeSet = true },
        new("CreateDevice", "Add a device to an existing channel.",
            Schema("""{"type":"object","properties":{"deviceId":{"type":"string"},"deviceName":{"type":"string"},"connectionId":{"type":"string"},"host":{"type":"string"},"unitId":{"type":"integer","minimum":1,"maximum":247}},"required":["connectionId"],"additionalProperties":false}""")) { Category = "write", RequiresChangeSet = true },
        new("CreateTags", "Create many tags in one call. Prefer one batch over hundreds of calls. A tag with no connection, device and address is a local (protocol-less) tag: it needs no external source, starts from testValue and is written by the HMI. Do not infer engineering scaling, units, sensor range, alarm limits or physical meaning from observed register values, from a tag name or from a plausible-looking span. Set scale, offset, unit or alarm limits only when the engineer or authoritative device documentation provides them; otherwise leave them at their defaults (scale 1, offset 0, no unit, no alarm limits). Signed/unsigned interpretation, byte and word order, boolean inversion and bit mapping are engineering decisions too: use only what was given, never a guess.",
            Schema("""
{"type":"object","additionalProperties":false,
"properties":{
  "deviceId":{"type":"string","description":"Device that owns the tags. Omit for local (protocol-less) tags."},
  "connectionId":{"type":"string","description":"Channel of that device. Omit for local (protocol-less) tags."},
  "protocol":{"type":"string","enum":["modbus-tcp","opc-ua","simulator"],"description":"Source protocol. When omitted it is inferred: a Modbus address (area/offset?encoding=...) means modbus-tcp, no address means simulator."},
  "tags":{"type":"array","minItems":1,"description":"Tags to create.","items":{"type":"object","additionalProperties":false,
    "required":["name","dataType"],
    "properties":{
      "id":{"type":"string"},
      "name":{"type":"string"},
      "dataType":{"type":"string","enum":["double","integer","boolean","string"]},
      "address":{"type":"string","description":"Source address. For Modbus the register number lives HERE and nowhere else: '<area>/<zero-based register offset>?encoding=<encoding>', for example holding-register/0?encoding=uint16, holding-register/1?encoding=uint16, holding-register/9?encoding=uint16; input-register/3?encoding=uint16. Areas: holding-register, input-register, coil, discrete-input. Omit the address for a local (protocol-less) tag."},
      "area":{"type":"string","enum":["coil","discrete-input","holding-register","input-register"],"description":"Structured Modbus alternative to the address string: the register area. Use together with registerOffset and encoding; do not also send address."},
      "registerOffset":{"type":"integer","minimum":0,"maximum":65535,"description":"Structured Modbus alternative to the address string: the ZERO-BASED register number (0 is the first register). This is a register index, NOT an engineering value and NOT the 'offset' field."},
      "encoding":{"type":"string","enum":["bool","int16","uint16","int32-be","uint32-be","float32-be","utf8"],"description":"Structured Modbus alternative: how the register(s) are decoded. coil and discrete-input require bool."},
      "unit":{"type":"string","description":"Engineering unit, for example 'bar' or 'degC'. Supply it ONLY when the engineer or authoritative device documentation gives it. Never derive a unit from a tag name or from the magnitude of an observed value."},
      "scale":{"type":"number","description":"Engineering value = decoded raw value * scale + offset. Supply it ONLY when the engineer or authoritative device documentation gives it; a scale invented from an observed raw value silently misreports every reading. When it was not given, leave it out (default 1)."},
      "offset":{"type":"number","description":"Engineering value offset applied AFTER decoding and scaling. It is NOT a Modbus register address and NOT a register index; the register number belongs in 'address' or in 'registerOffset'. Supply it ONLY when the engineer or authoritative device documentation gives it; when it was not given, leave it out (default 0)."},
      "writable":{"type":"boolean","description":"True when the HMI may write this tag. Local tags are usually writable."},
      "testValue":{"type":"string","description":"Initial value. For a local tag this is the value the Runtime starts with; without it the tag starts with quality Uncertain and the diagnostic 'No initial value'."},
      "lowAlarm":{"type":"number","description":"Low alarm limit. Supply it ONLY when the engineer or authoritative device documentation gives it. Never derive alarm limits from an observed range, a plausible span or a sensor guess; when they were not given, leave them out."},
      "highAlarm":{"type":"number","description":"High alarm limit. Supply it ONLY when the engineer or authoritative device documentation gives it; when it was not given, leave it out."},
      "deviceId":{"type":"string"},"connectionId":{"type":"string"},"protocol":{"type":"string"}}}},
  "examples":{"type":"array","description":"Correct Modbus addressing for ten registers 0..9.","items":{"type":"object","properties":{"name":{"type":"string"},"dataType":{"type":"string"},"area":{"type":"string"},"registerOffset":{"type":"integer"},"encoding":{"type":"string"}}}}},
"examples":[{"connectionId":"conn_plc","deviceId":"dev_plc","protocol":"modbus-tcp","tags":[
  {"name":"HR 0000","dataType":"integer","area":"holding-register","registerOffset":0,"encoding":"uint16"},
  {"name":"HR 0001","dataType":"integer","area":"holding-register","registerOffset":1,"encoding":"uint16"},
  {"name":"HR 0009","dataType":"integer","area":"holding-register","registerOffset":9,"encoding":"uint16"}]},
  {"tags":[{"name":"Local Setpoint","dataType":"double","writable":true,"testValue":"50"}]}]}
""")) { Category = "write", RequiresChangeSet = true },
        new("RenderScreenPreview", "Render one screen and return the picture itself, so a change can be looked at instead of only read. view='live' is the engineer's current project; view='draft' is this session's own change set, which is how a draft is checked before Submit. Nothing is changed, applied or saved, and no Runtime is involved: the picture shows the project's own state. Call it after laying a screen out and before Submit.",
            Schema("""{"type":"object","additionalProperties":false,"required":["screenId","view"],"properties":{"screenId":{"type":"string","description":"Screen id, as reported by GetScreens or GetScreen."},"view":{"type":"string","enum":["live","draft"],"description":"live = the engineer's applied project. draft = this session's active change set, and only this session's."},"width":{"type":"integer","minimum":16,"maximum":4096,"description":"Output width in pixels. Omit to use the screen's design width."},"height":{"type":"integer","minimum":16,"maximum":4096,"description":"Output height in pixels. Give only one side to keep the screen's proportions."}}}""")) { Category = "read" },
        new("DeleteEntities", $"Delete entities from the draft: {string.Join(", ", AgentEntityTypes.Supported)}. Deletion is refused when something still references the entity, and the reply lists those references so the referencing entities can be reworked or deleted in the same batch. There is no cascade: nothing is deleted that was not named. A batch is one operation and is applied whole or not at all. Nothing changes in the engineer's project until the change set is applied.",
            Schema("""
{"type":"object","additionalProperties":false,"required":["entities"],"properties":{
  "entities":{"type":"array","minItems":1,"description":"Entities to delete, by their stable ids as reported by GetProjectTree, GetTags, GetScreen, GetComponent, GetFaceplate or GetComponents.","items":{"type":"object","additionalProperties":false,"required":["type","id"],"properties":{
    "type":{"type":"string","enum":["tag","screen","node","device","connection","component","faceplate","componentNode","faceplateNode"]},
    "id":{"type":"string","description":"The entity id. A node id is only unique inside its owner."},
    "screenId":{"type":"string","description":"Required for type=node: the screen that holds it."},
    "componentId":{"type":"string","description":"Required for type=componentNode: the component definition that holds it. An internal node a public parameter drives is refused, with the parameters named."},
    "faceplateId":{"type":"string","description":"Required for type=faceplateNode: the faceplate that holds the object."}}}},
  "replacementTagId":{"type":"string","description":"Optional, for deleting tags that are still referenced: an existing tag of the SAME data type takes over every reference. Only tag references are repointed; references of any other kind still refuse the deletion."},
  "dryRun":{"type":"boolean","description":"Report what a deletion would do and delete nothing. The reference analysis is returned either way."}},
"examples":[
  {"entities":[{"type":"node","id":"node_1a2b3c4d","screenId":"screen_main"}]},
  {"entities":[{"type":"tag","id":"tag_old"}],"replacementTagId":"tag_new"},
  {"entities":[{"type":"screen","id":"screen_unused"},{"type":"tag","id":"tag_unused"}],"dryRun":true}]}
""")) { Category = "write", RequiresChangeSet = true },
        new("UpdateTag", "Change one tag's metadata, scaling or limits. Do not infer engineering scaling, units, sensor range, alarm limits or physical meaning from observed register values, from a tag name or from a plausible-looking span. Set scale, offset, unit or alarm limits only when the engineer or authoritative device documentation provides them; otherwise leave them at their defaults (scale 1, offset 0, no unit, no alarm limits). Signed/unsigned interpretation, byte and word order, boolean inversion and bit mapping are engineering decisions too: use only what was given, never a guess.",
            Schema("""{"type":"object","properties":{"tagId":{"type":"string"},"name":{"type":"string"},"dataType":{"type":"string"},"address":{"type":"string"},"unit":{"type":"string"},"scale":{"type":"number"},"offset":{"type":"number"},"writable":{"type":"boolean"},"testValue":{"type":"string"},"lowAlarm":{"type":"number"},"highAlarm":{"type":"number"}},"required":["tagId"],"additionalProperties":false}""")) { Category = "write", RequiresChangeSet = true },
        new("CreateAlarm", "Set the low and high alarm limits of an existing tag. Do not infer engineering scaling, units, sensor range, alarm limits or physical meaning from observed register values, from a tag name or from a plausible-looking span. Set scale, offset, unit or alarm limits only when the engineer or authoritative device documentation provides them; otherwise leave them at their defaults (scale 1, offset 0, no unit, no alarm limits). Signed/unsigned interpretation, byte and word order, boolean inversion and bit mapping are engineering decisions too: use only what was given, never a guess.",
            Schema("""{"type":"object","properties":{"tagId":{"type":"string"},"lowAlarm":{"type":"number"},"highAlarm":{"type":"number"}},"required":["tagId"],"additionalProperties":false}""")) { Category = "write", RequiresChangeSet = true },
        new("CreateScreen", "Create a standard, popup or common screen.",
            Schema("""{"type":"object","properties":{"screenId":{"type":"string"},"name":{"type":"string"},"width":{"type":"number"},"height":{"type":"number"},"kind":{"type":"string","enum":["standard","popup","common","dialog"]}},"required":["name"],"additionalProperties":false}""")) { Category = "write", RequiresChangeSet = true },
        new("AddNode", "Place one element on a design surface: a screen (screenId), a reusable component definition (componentId) or a faceplate (faceplateId). All three surfaces take the same kinds; a component's or a faceplate's coordinates are its own design space, so a node placed at 0,0 sits in the component's corner wherever it is instantiated. kind=\"ComponentInstance\" with definitionId places a reusable component INSIDE the definition — that is how a station is built out of a pump, a valve and a status bar instead of rectangles. Supported kinds are listed in the error when a kind is refused.",
            Schema("""{"type":"object","additionalProperties":false,"required":["kind"],"properties":{"screenId":{"type":"string","description":"The screen to place on. Give exactly one of screenId, componentId, faceplateId."},"componentId":{"type":"string","description":"The reusable component definition to place inside."},"faceplateId":{"type":"string","description":"The faceplate to place the object on: the operator's form."},"kind":{"type":"string","description":"Element kind, for example Text, Rectangle, Lamp, NumericInput, ComponentInstance."},"definitionId":{"type":"string","description":"Required for kind=ComponentInstance: which component the new internal node is an instance of."},"x":{"type":"number"},"y":{"type":"number"},"nodeId":{"type":"string"}}}""")) { Category = "write", RequiresChangeSet = true },
        new("SetNodeProperty", "Set one editable property of a design surface. On a screen (screenId, nodeId) it uses the project's own property semantics; for a component instance, a parameter name from GetComponents sets that parameter (property=\"Label\", \"Orientation\", \"InstrumentType\"), so an instance is configured by what it means rather than by the primitives it is drawn from. On a component definition (componentId) or a faceplate (faceplateId) it edits one internal node when nodeId is given, or the definition itself when it is not: Name, Description, Category, Keywords, ViewBoxWidth, ViewBoxHeight, ResizeMode, and — on a component — FaceplateId, the form an instance of it opens. The technical id is never editable, so renaming a component cannot break the instances that refer to it.",
            Schema("""{"type":"object","additionalProperties":false,"required":["property","value"],"properties":{"screenId":{"type":"string","description":"The screen holding the node. Give exactly one of screenId, componentId, faceplateId."},"componentId":{"type":"string","description":"The reusable component definition to edit. Omit nodeId to edit the definition itself."},"faceplateId":{"type":"string","description":"The faceplate to edit. Omit nodeId to edit the faceplate itself."},"nodeId":{"type":"string","description":"The node to edit; required for a screen property. On a component or faceplate, omit it to edit the definition's own metadata."},"property":{"type":"string","description":"Property key from GetNodeSchema / GetScreen / GetComponent / GetFaceplate."},"value":{"type":"string"}}}""")) { Category = "write", RequiresChangeSet = true },
        new("CreateBinding", "Bind a node property to a project tag. Use a property whose GetScreen entry has tagBindable=true; for a property that names a visual state (VisibleBinding, FillBinding, EnabledBinding, BlinkBinding, ...) this creates a real property binding in the project model. For a component instance, bind a SEMANTIC SLOT by its name from GetComponents (property=\"State\", \"Value\", \"Position\") — never an internal child of the component.",
            Schema("""{"type":"object","additionalProperties":false,"required":["screenId","nodeId","property","tagId"],"properties":{"screenId":{"type":"string"},"nodeId":{"type":"string","description":"The id AddNode or InstantiateComponent returned in entry.entityId; a requested nodeId is not the created id."},"property":{"type":"string","description":"Property key from GetNodeSchema / GetScreen, or a binding slot name of a component instance from GetComponents. Must be tag-bindable."},"tagId":{"type":"string","description":"Existing tag id; the tag must exist in the same change set or project."}}}""")) { Category = "write", RequiresChangeSet = true },
        new("CreateComponent", "Create a reusable component definition in this project — an empty design surface to build a piece of equipment out of, not a platform built-in. Give it a name, its design size and its resize mode, then add its internals with AddNode, publish what instances may configure with DefineComponentInterface, and place it with InstantiateComponent. Build the object ONCE here: every instance follows the definition, so a later change reaches all of them at once. Name is a human label in any language; the technical id is derived from it and never changes afterwards.",
            Schema("""{"type":"object","additionalProperties":false,"required":["name"],"properties":{"componentId":{"type":"string","description":"Optional explicit id. Omit it: an id is derived from the name so a change set replays identically."},"name":{"type":"string","description":"Human-readable name, in any language."},"category":{"type":"string","description":"Free-text group, for example 'Rotating equipment'."},"description":{"type":"string","description":"What the component is, for the next reader."},"keywords":{"type":"string","description":"Search words, separated by ';'."},"width":{"type":"number","description":"Design surface width in screen units. Default 240."},"height":{"type":"number","description":"Design surface height in screen units. Default 160."},"resizeMode":{"type":"string","enum":["Uniform","Stretch"],"description":"Uniform keeps the component's proportions (default); Stretch lets it fill a non-square box."},"folderId":{"type":"string"}}}""")) { Category = "write", RequiresChangeSet = true },
        new("DuplicateComponent", "Copy a component definition into a new one: its internals, parameters, binding slots, ports and orientation rules together, with no shared parts. This is how a project takes ownership of a platform built-in (which cannot be edited) and how \"the same pump but with a variable-frequency drive\" is expressed without touching the original.",
            Schema("""{"type":"object","additionalProperties":false,"required":["componentId"],"properties":{"componentId":{"type":"string","description":"The component to copy, from GetComponents."},"newComponentId":{"type":"string","description":"Optional id for the copy. Omit it: an id is derived from the new name."},"name":{"type":"string","description":"Name for the copy. Defaults to the source name plus ' copy'."}}}""")) { Category = "write", RequiresChangeSet = true },
        new("DefineComponentInterface", "Publish a reusable component's public interface in ONE atomic call: configurable parameters, binding slots, process ports and port orientation rules, each added, updated or removed. A binding slot is declared by the internal property whose SOURCE it feeds, so its target ends with 'Binding' (for example title.text, body.fillBinding); a parameter drives an internal property and may not be a binding target. The whole proposed interface is validated before any of it is written — targets must exist on real internal nodes, names must be unique, ports must lie inside the design surface, and a component may not end up containing itself, directly or through another component — so a refusal always leaves the component exactly as it was. Every instance of the component sees the new interface immediately; nothing is copied into instances. A name is a label, never engineering truth: a slot called Current does not mean amps and a slot called Fault creates no alarm.",
            Schema("""
{"type":"object","additionalProperties":false,"properties":{
  "componentId":{"type":"string","description":"A project component (editable=true in GetComponents). A built-in must be duplicated first."},
  "parameters":{"type":"array","description":"Configurable values an instance sets by name. Each entry adds or updates the member with that name; remove:true deletes it.","items":{
    "type":"object","additionalProperties":false,"required":["name"],"properties":{
      "name":{"type":"string"},"displayName":{"type":"string"},"description":{"type":"string"},
      "type":{"type":"string","enum":["String","Number","Integer","Boolean","Color","Tag","Screen","Faceplate"]},
      "direction":{"type":"string","enum":["Input","Output","InputOutput"]},
      "defaultValue":{"type":"string"},"required":{"type":"boolean"},
      "targets":{"type":"array","description":"Internal properties this parameter drives, as childId.property, for example title.text.","items":{"type":"string"}},
      "remove":{"type":"boolean"}}}},
  "bindingSlots":{"type":"array","description":"Public inputs an instance binds to a tag: the same model as a parameter, restricted to properties whose source is fed (targets ending in 'Binding').","items":{
    "type":"object","additionalProperties":false,"required":["name"],"properties":{
      "name":{"type":"string"},"displayName":{"type":"string"},"description":{"type":"string"},
      "type":{"type":"string","enum":["String","Number","Integer","Boolean","Color","Tag","Screen","Faceplate"]},
      "direction":{"type":"string","enum":["Input","Output","InputOutput"]},
      "defaultValue":{"type":"string"},"required":{"type":"boolean"},
      "targets":{"type":"array","description":"Binding sources, for example body.fillBinding or value.textBinding. At least one is required.","items":{"type":"string"}},
      "remove":{"type":"boolean"}}}},
  "ports":{"type":"array","description":"Semantic process ports. Their ids are what ConnectProcessPorts joins and what a pipe leaves from, so they must not change once used.","items":{
    "type":"object","additionalProperties":false,"required":["id"],"properties":{
      "id":{"type":"string","description":"Stable semantic id, for example suction, discharge, inlet."},
      "displayName":{"type":"string"},"description":{"type":"string"},
      "kind":{"type":"string","enum":["Process","Electrical","Signal"]},
      "direction":{"type":"string","enum":["Input","Output","Bidirectional"]},
      "anchor":{"type":"string","enum":["Left","Right","Top","Bottom","Bidirectional"],"description":"Which side of the component the port sits on: which way a pipe leaves it."},
      "x":{"type":"number","description":"Position inside the design surface, in the component's own coordinates."},
      "y":{"type":"number"},"angle":{"type":"number"},
      "maxConnections":{"type":"integer","minimum":1},
      "remove":{"type":"boolean"}}}},
  "orientationRules":{"type":"array","description":"How a per-instance parameter turns the component's ports, so a valve installed vertically has its inlet on top. The semantic port ids never change.","items":{
    "type":"object","additionalProperties":false,"required":["parameter","value"],"properties":{
      "parameter":{"type":"string","description":"A declared parameter of this component."},
      "value":{"type":"string","description":"The value that triggers the turn, for example vertical."},
      "rotation":{"type":"number","description":"Clockwise degrees, for example 90."},
      "centerX":{"type":"number","description":"The centre the ports turn about, in design coordinates. Defaults to the surface centre."},
      "centerY":{"type":"number"},"remove":{"type":"boolean"}}}},
  "commands":{"type":"array","description":"The operator commands this component publishes. A command is an INTENT, not a write: it declares a name and how the operator is to be treated, and it never names a tag, an address, a value or a polarity. Which device a command reaches is decided per instance with ConfigureComponentCommands.","items":{
    "type":"object","additionalProperties":false,"required":["name"],"properties":{
      "name":{"type":"string","description":"Stable technical name, for example Start. Letters, digits, '_' and '-'; renaming the display name never changes it."},
      "displayName":{"type":"string","description":"What the operator reads, in any language."},
      "description":{"type":"string"},
      "kind":{"type":"string","enum":["Action","Toggle","Momentary"],"description":"How the operator interacts. It never changes what is written."},
      "required":{"type":"boolean","description":"True when every instance must map this command: an unmapped required command is a model error, an unmapped optional one is a remark."},
      "confirmation":{"type":"string","enum":["Default","Required","None"],"description":"Whether the operator is asked before it runs. Default asks when the mapping reaches a value, which is what the platform's own controls do. It is this component's preference about its own control and cannot weaken a Runtime rule."},
      "authorizationRole":{"type":"string","description":"Declared context only: shown to the operator and recorded in the audit. The Runtime decides who may run a command, and a component can neither grant nor remove that."},
      "remove":{"type":"boolean"}}}},
  "commandEvents":{"type":"array","description":"Which internal control raises which published command, for example start_button.Click → Start. The control names the command and nothing else; what it does is the instance's mapping. A command that names an instance and a command (valve_1.Open) forwards to a nested component's command instead, which is the only way one component reaches another's interface — never implicitly.","items":{
    "type":"object","additionalProperties":false,"required":["nodeId","command"],"properties":{
      "nodeId":{"type":"string","description":"An internal node of this component, for example the Start button."},
      "event":{"type":"string","enum":["Click","DoubleClick","MouseDown","MouseUp","MouseEnter","MouseLeave","FocusGained","FocusLost"],"description":"Defaults to Click."},
      "command":{"type":"string","description":"A published command of this component, or 'instance.Command' to forward to a nested component's command."},
      "remove":{"type":"boolean"}}}},
  "faceplateId":{"type":"string","description":"Define the interface of a FACEPLATE instead of a component: what the operator's form shows and raises. Give this or componentId, never both."},
  "contextBindings":{"type":"array","description":"Faceplate only: what the form shows. Each entry writes context.<member> into one property of one object, and the member is judged against every component that presents the faceplate. A faceplate keeps no tag: the instance keeps it.","items":{
    "type":"object","additionalProperties":false,"required":["nodeId","property","member"],"properties":{
      "nodeId":{"type":"string","description":"An object of this faceplate, for example the Current reading."},
      "property":{"type":"string","description":"The property that shows it, usually 'Binding' (or 'fillBinding', 'visibleBinding', … for a visual state)."},
      "member":{"type":"string","description":"A parameter, data slot or command name of the presented component, written without the prefix: Current, State, Label."}}}},
  "contextCommands":{"type":"array","description":"Faceplate only: what the form raises. Each entry wires one object's event to one public command of the instance the faceplate presents; the action carries context.<command> and the Runtime answers it through the same command path a compact instance uses.","items":{
    "type":"object","additionalProperties":false,"required":["nodeId","command"],"properties":{
      "nodeId":{"type":"string","description":"The object that raises it, for example the Start button."},
      "event":{"type":"string","enum":["Click","DoubleClick","MouseDown","MouseUp","MouseEnter","MouseLeave","FocusGained","FocusLost"],"description":"Defaults to Click."},
      "command":{"type":"string","description":"A published command of the presented component, written without the prefix: Start."}}}}},
"examples":[
  {"componentId":"pump_unit","parameters":[{"name":"Label","type":"String","targets":["title.text"]},{"name":"ShowCurrent","type":"Boolean","defaultValue":"true","targets":["current.visible"]}],
   "bindingSlots":[{"name":"State","type":"Tag","targets":["lamp.fillBinding"]},{"name":"Current","type":"Tag","targets":["current.valueBinding"]}],
   "ports":[{"id":"suction","anchor":"Left","kind":"Process","direction":"Input","x":0,"y":40},{"id":"discharge","anchor":"Right","kind":"Process","direction":"Output","x":120,"y":40}],
   "commands":[{"name":"Start","displayName":"Пуск","kind":"Action","required":true,"confirmation":"Default"},{"name":"Stop","displayName":"Стоп","kind":"Action"},{"name":"Reset","displayName":"Сброс","kind":"Action"}],
   "commandEvents":[{"nodeId":"start_button","event":"Click","command":"Start"},{"nodeId":"stop_button","event":"Click","command":"Stop"},{"nodeId":"reset_button","event":"Click","command":"Reset"}]},
  {"componentId":"pump_unit","bindingSlots":[{"name":"Ready","targets":["ready.fillBinding"]}]},
  {"componentId":"pump_unit","parameters":[{"name":"ShowCurrent","remove":true}]},
  {"faceplateId":"pump_unit_faceplate","contextBindings":[{"nodeId":"title","property":"Text","member":"Label"},{"nodeId":"state_lamp","property":"FillBinding","member":"State"},{"nodeId":"current","property":"Binding","member":"Current"}],"contextCommands":[{"nodeId":"start_button","event":"Click","command":"Start"},{"nodeId":"stop_button","event":"Click","command":"Stop"}]},
  {"faceplateId":"pump_unit_faceplate","contextBindings":[{"nodeId":"current","property":"Binding","member":"Speed"}]}]}
""")) { Category = "write", RequiresChangeSet = true },
        new("ConfigureComponentCommands", "Say what ONE instance does with the commands its component publishes. The definition declares the intent — Start — and this is where it becomes an explicit target: a tag write with its value, a pulse with its duration, a toggle, a local variable, a navigation, or a forward to a nested component's command ('instance.Command'). Nothing is inferred from the command name, the slot names or a neighbouring tag; a command left out is reported as unmapped and does nothing, while the operator still sees the control. At runtime a mapped command runs through the platform's own command service, so authorization, the write-ahead audit and the command lifecycle are exactly those of a button press — there is no second path to a device. A preview never runs a command.",
            Schema("""
{"type":"object","additionalProperties":false,"required":["screenId","nodeId","commands"],"properties":{
  "screenId":{"type":"string"},
  "nodeId":{"type":"string","description":"The component instance, as InstantiateComponent returned it or GetScreen reports it."},
  "commands":{"type":"object","description":"What each command does, by published command name.","additionalProperties":{
    "type":"object","additionalProperties":false,"properties":{
      "actionId":{"type":"string","description":"The id of the mapped action set, as an engineer refers to it, for example action_p101_start. Derived from the instance and the command when omitted."},
      "name":{"type":"string","description":"Optional human name for the mapping."},
      "remove":{"type":"boolean","description":"Remove the mapping: the command stays visible and does nothing."},
      "actions":{"type":"array","minItems":1,"description":"The actions that run, in order. They are the platform's own action definitions — the same ones a button press uses.","items":{
        "type":"object","additionalProperties":false,"required":["type"],"properties":{
          "id":{"type":"string"},
          "type":{"type":"string","enum":["SetValue","WriteTag","ToggleBoolean","CopyValue","Pulse","NavigateScreen","OpenFaceplate","ShowMessage","SetFocus","OpenPopup","ClosePopup","TogglePopup","InvokeComponentCommand","Delay"]},
          "target":{"type":"string","description":"Tag id, local variable, screen, faceplate, popup, or 'instance.Command' for InvokeComponentCommand."},
          "value":{"type":"string","description":"The value to write, as text; the target's own data type decides how it is interpreted. Nothing is inferred: a command writes exactly the value given here."},
          "source":{"type":"string","description":"CopyValue: where the value is read from."},
          "durationMs":{"type":"integer","minimum":1,"maximum":600000,"description":"Pulse and Delay."},
          "condition":{"type":"string","description":"Optional condition evaluated against a tag or a variable at press time."},
          "enabled":{"type":"boolean"}}}}}}}},
"examples":[
  {"screenId":"screen_main","nodeId":"pump_unit","commands":{
    "Start":{"actionId":"action_p101_start","actions":[{"type":"Pulse","target":"tag_p101_start","durationMs":500}]},
    "Stop":{"actionId":"action_p101_stop","actions":[{"type":"WriteTag","target":"tag_p101_stop","value":"true"}]},
    "Reset":{"actionId":"action_p101_reset","actions":[{"type":"SetValue","target":"p101_reset_count","value":"0"}]}}},
  {"screenId":"screen_main","nodeId":"pump_unit","commands":{"Reset":{"remove":true}}}]}
""")) { Category = "write", RequiresChangeSet = true },
        new("CreateFaceplate", "Create the operator's form for a reusable component: a design surface of its own, built from the same objects a component is, and associated with the component whose public interface it presents. It is deliberately NOT a copy of the component: it refers to context.State, context.Current, context.Start, and the instance it is opened for supplies the tag, the value and the action. One faceplate therefore serves P-101, P-102 and P-103 at once, and the component it presents is set as that component's default form (FaceplateId), which is what a click on an instance opens. Call GetComponent first: its contextMembers are exactly what the form may refer to.",
            Schema("""
{"type":"object","additionalProperties":false,"required":["name"],"properties":{
  "faceplateId":{"type":"string","description":"Optional explicit id. Omit it: an id is derived from the name so a change set replays identically."},
  "name":{"type":"string","description":"Human-readable name, in any language."},
  "category":{"type":"string","description":"Free-text group, for example 'Rotating equipment'."},
  "description":{"type":"string","description":"What the form is for, for the next reader."},
  "width":{"type":"number","description":"Design surface width in screen units. Default 320."},
  "height":{"type":"number","description":"Design surface height in screen units. Default 240."},
  "componentId":{"type":"string","description":"The component this form presents. Optional: it can be associated later with SetNodeProperty { componentId, property: \"FaceplateId\", value }."},
  "folderId":{"type":"string"}}}
""")) { Category = "write", RequiresChangeSet = true },
        new("RenderFaceplatePreview", "Render one faceplate and return the picture itself, with the values of one instance or with sample values. Pass componentInstanceId to see the form as that instance would show it — its real tags, its resolved parameters and the mapped/unmapped state of each command — or contextValues to look at it before anything is placed. It goes through the same preview pipeline a screen does, and it runs NOTHING: no tag is read, no command is executed and nothing is written, so a press in the picture is not an operator action.",
            Schema("""
{"type":"object","additionalProperties":false,"required":["faceplateId"],"properties":{
  "faceplateId":{"type":"string","description":"The faceplate to draw, from GetFaceplate, GetComponents or CreateFaceplate."},
  "componentInstanceId":{"type":"string","description":"An instance of the component that presents this faceplate: the form is drawn with that instance's own bindings. Omit it to draw with sample values only."},
  "screenId":{"type":"string","description":"The screen that holds componentInstanceId. Optional when the id is unique in the project."},
  "contextValues":{"type":"object","description":"Sample values by context member name, for example { \"Label\": \"P-101\", \"State\": \"Active\", \"Current\": \"12.5\", \"Ready\": \"true\" }. They are a picture, not data: no tag is created and nothing is written.","additionalProperties":{"type":"string"}},
  "view":{"type":"string","enum":["live","draft"],"description":"live = the engineer's applied project. draft = this session's active change set. Defaults to draft."},
  "width":{"type":"integer","minimum":16,"maximum":4096,"description":"Output width in pixels. Omit to use the faceplate's design width."},
  "height":{"type":"integer","minimum":16,"maximum":4096}}
,"examples":[
  {"faceplateId":"pump_unit_faceplate","contextValues":{"Label":"P-101","State":"Active","Current":"12.5","Ready":"true"}},
  {"faceplateId":"pump_unit_faceplate","componentInstanceId":"pump_unit_2","screenId":"screen_pumps","view":"draft"}]}
""")) { Category = "read" },
        new("InstantiateComponent", "Place one instance of a component — a project component or a built-in industrial one — on a screen, or inside another component definition (intoComponentId) to build a reusable component out of reusable ones. Give semantic parameters by name, for example orientation and label for a valve; the size defaults to the component's recommended size. Public binding slots may be bound at creation with 'bindings' (slot name → tag or reference), which is the same thing CreateBinding does afterwards. Pass 'instances' to place several in ONE operation: either all of them land or none does. The result is ONE object: its internal primitives are implementation detail and are never edited separately. Call GetComponents first.",
            Schema("""
{"type":"object","additionalProperties":false,"required":["componentId"],"properties":{
  "screenId":{"type":"string","description":"The screen to place on. Give this or intoComponentId, never both."},
  "intoComponentId":{"type":"string","description":"Place the instance inside this reusable component definition instead of on a screen. This is how one component is built out of others."},
  "componentId":{"type":"string","description":"A component id from GetComponents, for example builtin_valve_two_way or a project component."},
  "x":{"type":"number"},"y":{"type":"number"},
  "width":{"type":"number","description":"Omit to use the component's recommended width."},
  "height":{"type":"number","description":"Omit to use the component's recommended height."},
  "context":{"type":"string"},
  "parameters":{"type":"object","additionalProperties":{"type":"string"},"description":"Configurable parameter values by name, for example {\"label\":\"P-101\",\"showcurrent\":\"false\"}. A binding slot is bound under 'bindings', not given a value here."},
  "bindings":{"type":"object","additionalProperties":{"type":"string"},"description":"Public binding slots by name, for example {\"State\":\"tag_p101_state\",\"Current\":\"tag_p101_current\"}. The name must be a slot reported by GetComponents or GetComponent."},
  "instances":{"type":"array","minItems":1,"description":"Place several instances of this component in one operation (screens only). Each entry is one instance; the whole batch is refused or applied as a unit.","items":{
    "type":"object","additionalProperties":false,"properties":{
      "instanceId":{"type":"string","description":"Optional explicit id. Omit it: the id is derived so the change set replays identically."},
      "x":{"type":"number"},"y":{"type":"number"},"width":{"type":"number"},"height":{"type":"number"},
      "parameters":{"type":"object","additionalProperties":{"type":"string"}},
      "bindings":{"type":"object","additionalProperties":{"type":"string"}}}}}},
"examples":[
  {"screenId":"screen_main","componentId":"pump_unit","x":120,"y":300,"parameters":{"label":"P-101","showcurrent":"true"},"bindings":{"State":"tag_p101_state","Fault":"tag_p101_fault","Current":"tag_p101_current"}},
  {"screenId":"screen_main","componentId":"pump_unit","instances":[
    {"x":120,"y":300,"parameters":{"label":"P-101"},"bindings":{"State":"tag_p101_state"}},
    {"x":320,"y":300,"parameters":{"label":"P-102"},"bindings":{"State":"tag_p102_state"}},
    {"x":520,"y":300,"parameters":{"label":"P-103"},"bindings":{"State":"tag_p103_state"}}]},
  {"intoComponentId":"pump_station","componentId":"pump_unit","x":20,"y":40}]}
""")) { Category = "write", RequiresChangeSet = true },
        new("ConnectProcessPorts", "Join two ports of two component instances as ONE semantic connection: an outlet to an inlet, by name. No coordinate is given and none is needed — the anchors are computed from where the components are, the route follows the route mode (orthogonal by default, or direct, or the waypoints of a manual route), and the pipe is drawn by the built-in process line. Because only what is joined is stored, moving, resizing, arranging or turning either component rebuilds the route while the connection stays the same. A port accepts one connection unless its definition says otherwise; a second one is refused by name, never silently replaced. Prefer this over placing a ProcessLine by hand whenever both ends are components with ports. The reply carries the resolved anchors and the route that follows from them.",
            Schema("""
{"type":"object","additionalProperties":false,"required":["screenId","from","to"],"properties":{
  "screenId":{"type":"string"},
  "from":{"type":"object","additionalProperties":false,"required":["nodeId","portId"],"properties":{
    "nodeId":{"type":"string","description":"Component instance id, from InstantiateComponent or GetScreen."},
    "portId":{"type":"string","description":"Port id from GetComponents for that component, for example 'outlet'."}}},
  "to":{"type":"object","additionalProperties":false,"required":["nodeId","portId"],"properties":{
    "nodeId":{"type":"string"},"portId":{"type":"string","description":"For example 'inlet'."}}},
  "routeMode":{"type":"string","enum":["orthogonal","direct","manual"],"description":"orthogonal (default) leaves each port along its own side and joins the two with right angles; direct is a straight line; manual uses manualWaypoints between anchors that are still the ports."},
  "connectionId":{"type":"string","description":"Optional explicit id. Omit it: the id is derived from the endpoints so a change set replays identically."},
  "manualWaypoints":{"type":"array","description":"Used by routeMode 'manual': screen coordinates between the two anchors, which are always computed from the ports.","maxItems":32,"items":{"type":"object","additionalProperties":false,"required":["x","y"],"properties":{"x":{"type":"number"},"y":{"type":"number"}}}},
  "parameters":{"type":"object","additionalProperties":{"type":"string"},"description":"Visual parameters: thickness (screen units, default 8), state, medium, showFlow (true/false), flowDirection (forward/reverse). They never carry engineering data."}}}
""")) { Category = "write", RequiresChangeSet = true },
        new("ArrangeNodes", "Lay out elements of ONE design surface of the draft with deterministic geometry operations: a screen (screenId), a reusable component's internals (componentId) or a faceplate's objects (faceplateId). Operations: move, resize, alignLeft/alignRight/alignTop/alignBottom/alignCenterX/alignCenterY, distributeHorizontal/distributeVertical, equalWidth/equalHeight and fitInsideScreen. Operations are applied in the order given and every one is computed from the geometry the elements have at that moment, so the same surface and the same list always produce the same coordinates; there is no randomness and no aesthetic scoring. Align and distribute use the bounding box of the named group (distribute keeps the first and last element and orders the rest by leading edge, then by id; equalWidth/equalHeight grow every member to the largest one). A locked element is left alone and reported. Only position and size are written: no tag, binding, unit, scale, alarm, event or security role is touched, and the batch becomes ONE change-set operation that a human applies or reverts. The reply carries each element's geometry before and after, an operation summary, and what was skipped. Call AnalyzeScreenLayout before and after it. Requires an open change set.",
            Schema("""
{"type":"object","additionalProperties":false,"required":["operations"],"properties":{
  "screenId":{"type":"string","description":"Screen id from GetScreen or AnalyzeScreenLayout. Give exactly one of screenId, componentId, faceplateId."},
  "componentId":{"type":"string","description":"Reusable component definition whose internal nodes are arranged. fitInsideScreen fits the component's own design surface."},
  "faceplateId":{"type":"string","description":"Faceplate whose objects are arranged: the same operations on the operator's form."},
  "operations":{"type":"array","minItems":1,"description":"Operations, applied in this order.","items":{
    "type":"object","additionalProperties":false,
    "required":["op","nodes"],
    "properties":{
      "op":{"type":"string","enum":["move","resize","alignLeft","alignRight","alignTop","alignBottom","alignCenterX","alignCenterY","distributeHorizontal","distributeVertical","equalWidth","equalHeight","fitInsideScreen"]},
      "nodes":{"type":"array","minItems":1,"description":"Node ids this operation applies to. fitInsideScreen may omit it to mean every node of the surface.","items":{"type":"string"}},
      "x":{"type":"number","description":"move: absolute x."},"y":{"type":"number","description":"move: absolute y."},
      "dx":{"type":"number","description":"move: shift from the current x, used when x is absent."},
      "dy":{"type":"number","description":"move: shift from the current y, used when y is absent."},
      "width":{"type":"number","description":"resize: new width. Values below the minimum size of that element kind are raised to it and reported as clamped."},
      "height":{"type":"number","description":"resize: new height."}}}}},
  "examples":[
    {"screenId":"screen_main","operations":[{"op":"alignLeft","nodes":["node_a","node_b","node_c"]},{"op":"distributeVertical","nodes":["node_a","node_b","node_c"]}]},
    {"componentId":"pump_unit","operations":[{"op":"alignLeft","nodes":["lamp","current"]},{"op":"fitInsideScreen"}]}]}
""")) { Category = "write", RequiresChangeSet = true },
        new("GetSupportedNodeKinds", "Every HMI element the product offers, with the ones an agent may create. Call this instead of probing AddNode with an invented kind.",
            Schema("""{"type":"object","additionalProperties":false,"properties":{}}""")) { Category = "read" },
        new("GetNodeSchema", "Machine-readable schema of one element: property keys, types, defaults, options, tag-bindable properties, action types and what an operator write means for that control.",
            Schema("""{"type":"object","additionalProperties":false,"required":["kind"],"properties":{"kind":{"type":"string","description":"A kind from GetSupportedNodeKinds, for example HorizontalSlider, Button, Text."}}}""")) { Category = "read" },
        new("AnalyzeScreenLayout", "Measure ONE design surface and report what is wrong with its geometry, as data rather than as an opinion: a screen (screenId), a reusable component's own design (componentId) or an operator's form (faceplateId) — the same rules either way, so internal overlap, children outside the design bounds and elements too small to read are found inside a component exactly as on a screen. Findings: elements off the surface or cut off by its edge, sizes too small to read, controls drawn on top of each other, labels sitting on other elements, lines and pipes running through large controls, copies left in the same place, elements completely covered by something painted above them, crowded areas and lopsided margins. Each finding has a stable code, a severity, the node ids it is about, the rectangle it was decided from and a ratio, so it can be acted on with ArrangeNodes instead of guessed at. Lines that merely end at an instrument, a label on a panel and a control inside a background are normal and are not reported. This is a read tool and its findings are advice: layout never fails ValidateChangeSet or BuildProject, and severity Error is reserved for geometry the model cannot draw. The authoring loop is: create or modify, AnalyzeScreenLayout, RenderScreenPreview, ArrangeNodes, AnalyzeScreenLayout again, RenderScreenPreview again, then ValidateChangeSet and BuildProject.",
            Schema("""{"type":"object","additionalProperties":false,"properties":{"screenId":{"type":"string","description":"Screen id, as reported by GetProjectTree or GetScreen. Give exactly one of screenId, componentId, faceplateId."},"componentId":{"type":"string","description":"Reusable component definition to measure instead of a screen."},"faceplateId":{"type":"string","description":"Faceplate to measure instead of a screen: the operator's form."},"view":{"type":"string","enum":["live","draft"],"description":"live = the engineer's applied project. draft = this session's own change set. Omit to read the state this session is already working in (its draft when one is open, otherwise the live project)."}}}""")) { Category = "read" },
        new("RenderComponentPreview", "Render one reusable component and return the picture itself: the component as a screen would draw it, before it is placed anywhere. It goes through the same renderer pipeline as a screen preview, so nested components, parameter targets, bindings, states and ports are drawn exactly as an instance of it would be. Optional parameter values and sample slot values show a configured state without touching the project: nothing is placed, no tag is read and no Runtime is involved. Call it after building the internals and before handing the component to anyone else.",
            Schema("""{"type":"object","additionalProperties":false,"required":["componentId"],"properties":{"componentId":{"type":"string","description":"Component id from GetComponents."},"view":{"type":"string","enum":["live","draft"],"description":"live = the engineer's applied project. draft = this session's active change set. Defaults to draft when one is open, otherwise live."},"width":{"type":"integer","minimum":16,"maximum":4096,"description":"Output width in pixels."},"height":{"type":"integer","minimum":16,"maximum":4096,"description":"Output height in pixels. Give only one side to keep the component's proportions."},"parameters":{"type":"object","additionalProperties":{"type":"string"},"description":"Configurable parameter values the previewed instance is shown with, for example {\"label\":\"P-101\"}."},"values":{"type":"object","additionalProperties":{"type":"string"},"description":"Sample values for public binding slots, by slot name, for example {\"State\":\"Open\",\"Current\":\"12.5\"}. They stand in for the tag the slot would be bound to."}}}""")) { Category = "read" },
        new("ReadTags", "Read the live Runtime state of tags: value, quality, timestamp, source quality and error. Values come from the running Runtime only; if it is not running the answer says so and never substitutes a project or test value.",
            Schema("""{"type":"object","additionalProperties":false,"properties":{"tagIds":{"type":"array","maxItems":500,"description":"Tag ids to read. Omit to read the first tags of the project.","items":{"type":"string"}},"limit":{"type":"integer","minimum":1,"maximum":200,"description":"How many tags to read when tagIds is omitted."}}}""")) { Category = "read" },
        new("BuildProject", "Build a package with the normal compiler. With an open draft it builds the draft only. Layout findings from AnalyzeScreenLayout are advice and never fail a build.",
            Schema("""{"type":"object","properties":{},"additionalProperties":false}""")) { Category = "build" }
    ];
}
