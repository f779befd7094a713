using System;
using System.Collections.Generic;
using System.Linq;

namespace Quavenia.Client;

/// <summary>
/// What the player has bound each game action to, and the rules for changing it.
///
/// <para>Comparison ignores case and surrounding whitespace: <c>ctrl+R</c> and <c>Ctrl+r </c> are
/// the same key.</para>
/// </summary>
public sealed class ControlMap
{
    private readonly IReadOnlyList<ActionDefinition> _actions;
    private readonly Dictionary<string, string> _defaults;
    private readonly Dictionary<string, string> _current;
    private readonly Func<string, bool> _isValidBinding;

    /// <summary>
    /// Builds a map. Defaults for actions that are not in the list are dropped, and the defaults
    /// must not clash with one another - that would mean two actions answering to the same key
    /// even before anyone rebinds.
    /// </summary>
    public ControlMap(
        IReadOnlyList<ActionDefinition> actions,
        IReadOnlyDictionary<string, string> defaults,
        Func<string, bool> isValidBinding)
    {
        _actions = actions;
        _isValidBinding = isValidBinding;

        // A default for an action not in the list is dropped here, so it never reaches _current
        // and every later lookup agrees on which actions exist.
        _defaults = defaults
            .Where(d => actions.Any(a => a.Action == d.Key))
            .ToDictionary(d => d.Key, d => Normalise(d.Value));
        // _current starts as its own copy of the defaults, so rebinding never changes what a reset
        // returns to.
        _current = new Dictionary<string, string>(_defaults);

        var owners = new Dictionary<string, string>();
        foreach (var (action, binding) in _defaults)
        {
            // A duplicate binding is caught by TryAdd failing, and owners then still holds the
            // first action, which the message names.
            if (!owners.TryAdd(binding, action))
            {
                throw new ArgumentException(
                    $"The defaults bind {binding} to both {owners[binding]} and {action}.");
            }
        }
    }

    /// <summary>The actions this map covers, in display order.</summary>
    public IReadOnlyList<ActionDefinition> Actions => _actions;

    /// <summary>The key or button an action currently answers to, in Godot's own notation.</summary>
    public string Binding(string action)
        => _current.GetValueOrDefault(action);

    /// <summary>The key an action answers to by default.</summary>
    public string DefaultOf(string action)
        => _defaults.GetValueOrDefault(action);

    /// <summary>Whether the player has left an action on its default key.</summary>
    public bool IsDefault(string action)
        => Binding(action) == DefaultOf(action);

    /// <summary>Lower-cased, trimmed binding text, so that comparison is not case-sensitive.</summary>
    public static string Normalise(string binding) => binding.Trim().ToLowerInvariant();

    /// <summary>
    /// The action already answering to <paramref name="binding"/>, or <c>null</c> if it is free.
    /// </summary>
    public string? Holder(string binding, string except)
        => _current.FirstOrDefault(
            c => c.Value == Normalise(binding) && c.Key != except).Key;

    /// <summary>
    /// Binds <paramref name="action"/> to <paramref name="binding"/>.
    ///
    /// <para>If the key is held by another action the result says so; with
    /// <paramref name="swap"/> the two exchange keys instead, so neither action is left
    /// without one.</para>
    /// </summary>
    public RebindResult Rebind(string action, string binding, bool swap = false)
    {
        // Both checks are needed: an action listed without a default, or a default whose action
        // was dropped, is Unknown, and the later _current[action] lookup would otherwise throw.
        if (!_actions.Any(a => a.Action == action) || !_defaults.ContainsKey(action))
        {
            return new RebindResult(RebindOutcome.Unknown);
        }

        var normalised = Normalise(binding);
        // The validator is only called with non-empty, already normalised text.
        if (normalised.Length == 0 || !_isValidBinding(normalised))
        {
            return new RebindResult(RebindOutcome.Invalid);
        }
        // Compared after normalising, so "Ctrl+R" over an action already on "ctrl+r" reports
        // Unchanged rather than Applied.
        if (_current[action] == normalised)
        {
            return new RebindResult(RebindOutcome.Unchanged);
        }

        // The action itself is excluded, so only another action holding the key counts as a clash.
        var holder = Holder(normalised, except: action);
        if (holder is null)
        {
            _current[action] = normalised;
            return new RebindResult(RebindOutcome.Applied);
        }
        if (!swap)
        {
            return new RebindResult(RebindOutcome.Conflict, holder);
        }

        // The other action picks up the key this one is letting go of.
        (_current[holder], _current[action]) = (_current[action], normalised);
        return new RebindResult(RebindOutcome.Swapped, holder);
    }

    /// <summary>
    /// Returns <paramref name="action"/> to its default key, and with it every other action that
    /// a reset leaves sharing a key - transitively, until nothing clashes.
    ///
    /// <para>An action still holding the default that another action just took back is reset to
    /// its own default too, and whatever that displaces is reset in turn. Each action is reset at
    /// most once, so this is bounded by the number of actions.</para>
    /// </summary>
    /// <returns>The actions that were reset, in the order they were reset.</returns>
    public IReadOnlyList<string> Reset(string action)
    {
        var reset = new List<string>();
        if (!_defaults.ContainsKey(action))
        {
            return reset;
        }

        var pending = new Queue<string>([action]);
        while (pending.Count > 0)
        {
            var next = pending.Dequeue();
            // An action can be queued more than once before it is dequeued, and skipping repeats
            // is what limits the loop to one reset per action.
            if (reset.Contains(next))
            {
                continue;
            }

            _current[next] = _defaults[next];
            reset.Add(next);

            // Anything still resting on what `next` just took back its default now conflicts
            // with it, so it is reset too - and the reset it triggers is the same rule.
            foreach (var displaced in _current.Where(c => c.Value == _defaults[next] && c.Key != next)
                                              .Select(c => c.Key)
                                              .ToArray())
            {
                pending.Enqueue(displaced);
            }
        }

        return reset;
    }

    /// <summary>Returns every action to its default key.</summary>
    public void ResetAll()
    {
        // Every action returns to its own distinct default, so the map is conflict-free afterwards
        // without the cascade Reset needs.
        foreach (var action in _defaults.Keys)
        {
            _current[action] = _defaults[action];
        }
    }

    /// <summary>
    /// Actions whose current binding is not their default - what is worth saving, since a file
    /// containing every action would otherwise freeze the defaults as they stand when it is
    /// written.
    /// </summary>
    public IReadOnlyDictionary<string, string> Overrides()
        => _current.Where(c => c.Value != _defaults[c.Key]).ToDictionary(c => c.Key, c => c.Value);

    /// <summary>
    /// Applies previously saved overrides, in ordinal order of their action names.
    ///
    /// <para>Each is applied as a rebind, swapping only with a holder whose own valid saved
    /// override is still to come, so an unknown action, an invalid binding or a key otherwise held
    /// by another action is skipped rather than applied, and reported in the returned list.</para>
    /// </summary>
    public IReadOnlyList<string> Load(IReadOnlyDictionary<string, string> overrides)
    {
        var problems = new List<string>();
        // Ordinal order makes the result independent of the dictionary's enumeration order: when
        // two saved overrides want the same key, the one whose name sorts first wins and the other
        // is reported.
        foreach (var (action, binding) in overrides.OrderBy(o => o.Key, StringComparer.Ordinal))
        {
            // A saved key already held is reported instead of moving another action off its key,
            // unless that action has its own valid saved override still to be applied.
            var result = Rebind(action, binding);
            if (result.Outcome == RebindOutcome.Conflict && result.OtherAction is { } other &&
                overrides.TryGetValue(other, out var saved) && string.CompareOrdinal(other, action) > 0 &&
                Normalise(saved) is { Length: > 0 } savedKey && _isValidBinding(savedKey))
            {
                result = Rebind(action, binding, swap: true);
            }
            if (!result.Accepted && result.Outcome != RebindOutcome.Unchanged)
            {
                problems.Add($"{action}: {result.Outcome}" +
                             (result.OtherAction is null ? "" : $" with {result.OtherAction}"));
            }
        }

        return problems;
    }

    /// <summary>Whether every action holds a distinct binding - the invariant play relies on.</summary>
    public bool ConflictFree => _current.Values.Distinct().Count() == _current.Count;
}
