using System.Linq;
using System.Text.Json.Nodes;
using Solderen.Games.Vagrant.Field;
using Xunit;

namespace Solderen.Games.Vagrant.Tests;

// The effect path as EffectController joins it: the effect_NNN document read by EffectDefinition,
// and a timeline's renderer started from it through EffectGeometry.Create.
public class EffectPathTests
{
    [Fact]
    public void ASurfaceWhoseFactorCurveIsEmptyDrawsItsRowsAtFullFactor()
    {
        // EffectConversion writes a curve of length 0 as an empty array; the emitter's byte 199
        // names it as the surface's factor curve.
        var emitter = new JsonArray(Enumerable.Range(0, 204).Select(i => (JsonNode)(i == 199 ? 1 : 0)).ToArray());
        var document = new JsonObject
        {
            ["curves"] = new JsonArray(new JsonArray()),
            ["emitters"] = new JsonArray(emitter),
            ["renderers"] = new JsonArray("surface"),
        };
        var effect = EffectDefinition.FromJson(document);
        var state = EffectGeometry.Create(effect.RendererKinds[0], effect.Emitters[0], 30, 0, effect.Curves);
        // An empty curve is no curve, as everywhere curves are sampled: every row at 255.
        Assert.Equal([255, 255, 255, 255, 255], state.Factors);
    }
}
