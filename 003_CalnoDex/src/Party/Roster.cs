/*
 * Keeps a set of members, each found by the key that the identify function gives it, split between
 * an active list that holds at most Capacity members and an inactive list with no limit.
 * AddInactive is the only way in, and it refuses a null key or a key that either list already
 * holds, so each key is held at most once across both lists. Members then move between the lists
 * through SetActive, Activate and Deactivate, while Get and TryGet look in the active list first
 * and then in the inactive one.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

namespace CalnoDex.Party;

public sealed class Roster<TId, TMember> where TMember : class
{
    /// <summary>
    /// Keys are worked out again on every lookup rather than stored, so the one-member-per-key rule
    /// holds only while this function keeps returning the same key for a member that is on the
    /// roster.
    /// </summary>
    private readonly Func<TMember, TId> _identify;
    private readonly EqualityComparer<TId> _identities = EqualityComparer<TId>.Default;
    /// <summary>
    /// The order here is the order of activation: SetActive sets it from its argument and Activate
    /// adds to the end.
    /// </summary>
    private readonly List<TMember> _active;
    /// <summary>
    /// Deactivated members go to the end of this list.
    /// </summary>
    private readonly List<TMember> _inactive;
    public int Capacity { get; }
    public IReadOnlyList<TMember> Active => _active;
    public IReadOnlyList<TMember> Inactive => _inactive;

    public Roster(int capacity, Func<TMember, TId> identify)
    {
        // A capacity below 1 is refused, so the active list can always hold at least one member.
        if (capacity < 1)
        {
            throw new ArgumentOutOfRangeException(nameof(capacity));
        }
        _identify = identify ?? throw new ArgumentNullException(nameof(identify));
        Capacity = capacity;
        _active = new(capacity);
        _inactive = [];
    }

    public void AddInactive(TMember member)
    {
        ArgumentNullException.ThrowIfNull(member);
        TId id = _identify(member);
        if (id is null)
        {
            throw new ArgumentException("A roster member needs an identity.", nameof(member));
        }
        // Both lists are searched because a key has to be unique across the whole roster, not only
        // within the list it joins.
        foreach (TMember existing in _active)
        {
            if (_identities.Equals(_identify(existing), id))
            {
                throw new InvalidOperationException("Roster identity already exists.");
            }
        }
        foreach (TMember existing in _inactive)
        {
            if (_identities.Equals(_identify(existing), id))
            {
                throw new InvalidOperationException("Roster identity already exists.");
            }
        }
        _inactive.EnsureCapacity(_active.Count + _inactive.Count + 1);
        _inactive.Add(member);
    }

    public TMember Get(TId id)
    {
        // Other methods use this as a check that a key exists, relying on the KeyNotFoundException
        // it throws for an unknown key.
        return TryGet(id, out TMember? member)
            ? member
            : throw new KeyNotFoundException("Unknown roster member.");
    }

    public bool TryGet(TId id, [NotNullWhen(true)] out TMember? member)
    {
        // The active list is searched before the inactive one. Because keys are unique, at most
        // one member can match.
        foreach (TMember candidate in _active)
        {
            if (_identities.Equals(_identify(candidate), id))
            {
                member = candidate;
                return true;
            }
        }
        foreach (TMember candidate in _inactive)
        {
            if (_identities.Equals(_identify(candidate), id))
            {
                member = candidate;
                return true;
            }
        }
        member = null;
        return false;
    }

    public void SetActive(ReadOnlySpan<TId> identities)
    {
        // Every check comes before any change, so a party that is too long, unknown or repeated
        // leaves both lists exactly as they were.
        if (identities.Length > Capacity)
        {
            throw new ArgumentException("The party exceeds its capacity.", nameof(identities));
        }
        for (int index = 0; index < identities.Length; index++)
        {
            _ = Get(identities[index]);
            for (int previous = 0; previous < index; previous++)
            {
                if (_identities.Equals(identities[previous], identities[index]))
                {
                    throw new ArgumentException("A party cannot contain a member twice.", nameof(identities));
                }
            }
        }
        // With all checks passed, every active member goes back to inactive, and then the members
        // named are pulled out in the order given. For example, with active [A,B], inactive [C]
        // and SetActive([C,A]), inactive first becomes [C,A,B]; C moves out and then A, which
        // leaves active [C,A] and inactive [B].
        foreach (TMember member in _active)
        {
            _inactive.Add(member);
        }
        _active.Clear();
        foreach (TId id in identities)
        {
            for (int index = 0; index < _inactive.Count; index++)
            {
                if (_identities.Equals(_identify(_inactive[index]), id))
                {
                    TMember member = _inactive[index];
                    _inactive.RemoveAt(index);
                    _active.Add(member);
                    break;
                }
            }
        }
    }

    /// <summary>
    /// Returns false if the member is already active, true once it has been moved, and throws for
    /// an unknown key.
    /// </summary>
    public bool Activate(TId id)
    {
        foreach (TMember candidate in _active)
        {
            if (_identities.Equals(_identify(candidate), id))
            {
                return false;
            }
        }
        for (int index = 0; index < _inactive.Count; index++)
        {
            if (_identities.Equals(_identify(_inactive[index]), id))
            {
                // Capacity is checked only after the member has been found, so an unknown key
                // still throws KeyNotFoundException even when the active list is full.
                if (_active.Count == Capacity)
                {
                    throw new InvalidOperationException("The active roster is full.");
                }
                TMember member = _inactive[index];
                _inactive.RemoveAt(index);
                _active.Add(member);
                return true;
            }
        }
        throw new KeyNotFoundException("Unknown roster member.");
    }

    /// <summary>
    /// Returns true once an active member has been moved to the end of the inactive list.
    /// </summary>
    public bool Deactivate(TId id)
    {
        for (int index = 0; index < _active.Count; index++)
        {
            if (_identities.Equals(_identify(_active[index]), id))
            {
                TMember member = _active[index];
                _active.RemoveAt(index);
                _inactive.Add(member);
                return true;
            }
        }
        // If no active member matched, a known key means the member was already inactive and false
        // is returned, while an unknown key throws.
        _ = Get(id);
        return false;
    }
}
