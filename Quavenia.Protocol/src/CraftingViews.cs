/*
 * Flattens a domain recipe-book view, the player's crafting jobs and gold into one recipe book
 * protocol message, copying each nested collection into arrays of message records.
 */
using System.Text.Json.Serialization;
using Quavenia.Domain;

namespace Quavenia.Protocol;

public static class CraftingViews
{
    /// <summary>
    /// Only the first eight jobs are sent, and each job's remaining time is rounded up to whole
    /// seconds and floored at zero, so a job ready 2.3 seconds after now shows 3 and an overdue one
    /// shows 0; negative gold is sent as 0.
    /// </summary>
    public static RecipeBookMessage Book(
        ProtocolVersion protocol, RecipeBookView view,
        IReadOnlyList<CraftJob> jobs, long gold, DateTimeOffset now) =>
        new(protocol,
            view.Professions.Select(p => new ProfessionMessage(p.Profession, p.Experience, p.Level)).ToArray(),
            view.Stations.Select(s => new StationMessage(s.StationId, s.Kind, s.CanUse, s.Attachments.ToArray())).ToArray(),
            view.Recipes.Select(r => new RecipeMessage(r.Id, r.Kind, r.Tier,
                r.Grades.Select(g => new RecipeGradeMessage(g.Rarity, g.GradeName, g.RequiredLevel, g.Station,
                    g.Attachment, g.TimerSeconds, g.GoldFee,
                    g.Ingredients.Select(i => new RecipeIngredientMessage(i.MaterialId, i.Need, i.Have)).ToArray(),
                    g.CanCraft, g.Blocker)).ToArray())).ToArray(),
            jobs.Take(8).Select(j => new CraftJobMessage(
                j.CraftId, j.ItemId, j.Rarity, Math.Max(0,
                    (long)Math.Ceiling((j.ReadyAt - now).TotalSeconds)))).ToArray(),
            view.TotalDiscovered, Math.Max(0L, gold), view.Page, view.Kind);
}
