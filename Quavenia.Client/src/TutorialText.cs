using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Quavenia.Client;

/// <summary>The live objective text for the guided region.
/// <para>The instruction is a template whose moving parts are named tokens. The UI
/// binds each token to the player's actual key in the current layout, so the text
/// can never quote a control the player isn't using.</para></summary>
public static partial class TutorialText
{
 /// <summary>The step's short title, for the tracker's heading.</summary>
 public static string Title(TutorialStep step) => step switch
 {
 TutorialStep.Move => "Find your feet",
 TutorialStep.Mine => "Dig in",
 TutorialStep.Build => "Build something",
 TutorialStep.Craft => "Craft",
 TutorialStep.Fight => "Fight",
 _ => "Store your haul",
 };

 /// <summary>The instruction with its {tokens} unbound, as written.</summary>
 public static string Template(TutorialStep step) => step switch
 {
 TutorialStep.Move => "Walk with {move_left} / {move_right} and jump with {jump}. Head a few steps away from where you arrived.",
 TutorialStep.Mine => "Hold the copper pickaxe and {use_item} on dirt or stone. The corners turn gold when a block is in reach.",
 TutorialStep.Build => "Hold a block you dug up and {use_item} an empty spot. The preview shows a tick where it fits and a cross where it won't.",
 TutorialStep.Craft => "Chop a tree with the axe for timber, then open {toggle_inventory} and craft a workbench.",
 TutorialStep.Fight => "Forge an Ironblade, hold it and {use_item} to strike ({interact} for a heavy blow). {dodge} dodges.",
 _ => "Place a chest in your claim, open it with {interact}, then Shift-click items to store them.",
 };

 /// <summary>Fill every token from the supplied bindings. Tokens are looked up
 /// verbatim.</summary>
 public static string Render(string template, Func<string, string> binding) =>
 TokenPattern().Replace(template, match =>
 binding(match.Groups[1].Value));

 /// <summary>Fill `step`'s instruction from the supplied bindings.</summary>
 public static string Instruction(TutorialStep step, Func<string, string> binding) =>
 Render(Template(step), binding);

 /// <summary>The action tokens a template needs bound, in the order they appear.</summary>
 public static IEnumerable<string> Actions(string template) =>
 TokenPattern().Matches(template).Select(m => m.Groups[1].Value);

 /// <summary>Tokens are lower-case words, digits and underscores wrapped in braces.</summary>
 [GeneratedRegex("\\{([a-z_0-9]+)\\}")]
 private static partial Regex TokenPattern();
}
