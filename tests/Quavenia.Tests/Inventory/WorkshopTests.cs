using Quavenia.Domain;
using Quavenia.Inventory;
using Quavenia.Protocol;
using Quavenia.Tests.Protocol;

namespace Quavenia.Tests.Inventory;

public class WorkshopTests
{
    [Fact]
    public void P5_AnExecuteCarriesTheRevisionAndPlanHashItsPreviewReturned()
    {
        var craft = new WorkshopCommand(Guid.NewGuid(), "craft", 4, "ironblade", "sabre", "", "", Guid.Empty, Guid.NewGuid());
        var plan = new CraftPlan("iron_sword", "common", 1, 1, new Dictionary<string, int> { ["iron_ingot"] = 3 }, 1, 30, "forge", "", 10, 1);
        var blade = new WorkshopItem(Guid.NewGuid(), new WorkshopOutput("iron_sword", "sabre", "main_hand", 12, 900, 120), 80, "main_hand");
        var state = new WorkshopState(5, new() { ["iron_ingot"] = 3 }, [blade], new() { ["blacksmith"] = 40 }, [new(Guid.NewGuid(), "forge", 3, 4)]);

        var answer = Wire.Trip(new WorkshopResponse(Wire.V, state, new WorkshopPreview(true, "", 5, plan), new WorkshopResult(craft.OperationId, true, "", Guid.Empty, 5)));
        var execute = Wire.Trip(new WorkshopRequest(Wire.V, "execute", craft with { ExpectedRevision = answer.Preview.Revision, PreviewHash = answer.Preview.Plan.Fingerprint }));

        Assert.Equal(craft with { ExpectedRevision = 5, PreviewHash = "iron_sword|common|iron_ingot=3" }, execute.Command);
        Assert.Equal(blade, Assert.Single(answer.State.Items));
    }
}
