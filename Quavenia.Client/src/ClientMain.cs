/*
 * Reports how many units of one material a recipe grade has on hand, or -1 when the lookup finds
 * nothing.
 */
using Godot;
using System.Linq;
using System.Threading.Tasks;
using Quavenia.Protocol;

namespace Quavenia.Client;

public partial class ClientMain : Node2D
{
    async Task<int> IngredientOnHandAsync(string recipe, string kind, int grade, string material)
    {
        var message = await FetchRecipeAsync(recipe, kind);
        // A grade index past the end, say 5 of three grades, gives -1, as does a missing message
        // or material.
        return message?.Grades.ElementAtOrDefault(grade)?.Ingredients.FirstOrDefault(ingredient => ingredient.MaterialId == material)?.Have ?? -1;
    }
}
