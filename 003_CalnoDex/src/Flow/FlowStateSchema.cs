/*
 * Compiles authored JSON field paths, effects, conditions and waits into delegates that read and
 * write a world object through accessors registered per address. Fields are registered first:
 * scalars, records, sequences, memberships, aliases, element views and read dependencies. When a
 * change callback is supplied, each writable registration wraps its writer so that a write which
 * actually changes the stored value reports each observer slot of that field. Observer slots are
 * gathered while an ObserveEvent scope is open: binding a condition or an observed path adds the
 * open slot to that field and, transitively, to its aliases and read dependencies. Seal closes
 * registration and collects the slots that watch event-clock fields. ReleaseAuthoring then empties
 * the lookup tables, while delegates compiled earlier keep working from what they captured.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text.Json;

namespace CalnoDex.Flow;

/// <summary>Compiles schema-qualified field operations into direct, allocation-free world accessors.</summary>
public class FlowStateSchema<TWorld, TPresentation> : IFlowBindings<TWorld, TPresentation>,
    IFlowDependencyBindings, IFlowDelayBindings<TWorld>
    where TWorld : class
    where TPresentation : struct
{
    /// <summary>
    /// Callback taking the world and an observer slot. When it is null, registrations keep the raw
    /// writer and no change reporting happens anywhere.
    /// </summary>
    private readonly System.Action<TWorld, int>? _changed;
    /// <summary>
    /// Set by the first ObserveEvent. From then on Record, IntegerMembership and ReadDependency
    /// refuse, so the dependency graph is fixed before any slot walks it.
    /// </summary>
    private bool _observationStarted;
    /// <summary>
    /// After Seal, scalar, sequence, element and alias registration and new observation scopes are
    /// refused.
    /// </summary>
    private bool _sealed;

    /// <summary>Observer slots of the fields that advance with the event clock.</summary>
    public ReadOnlySpan<int> ClockObservers => _clockObservers;

    /// <summary>
    /// Addresses registered with advancesWithEventClock, plus any aliases of them; Seal reads their
    /// observer lists.
    /// </summary>
    private readonly HashSet<string> _eventClocks = new(StringComparer.Ordinal);
    /// <summary>
    /// Empty until Seal fills it with the distinct slots that watch any event-clock field.
    /// </summary>
    private int[] _clockObservers = [];
    /// <summary>
    /// Addresses that LoadValue, BindEffect and BindNumberAssignment refuse to write: derived
    /// views, source clocks, sequences without a writer or membership, elements of unwritable
    /// sequences, and aliases of these.
    /// </summary>
    private readonly HashSet<string> _readOnly = new(StringComparer.Ordinal);
    /// <summary>
    /// Every registered address across all kinds. Duplicate registration is rejected through it,
    /// and "exists" conditions test it at bind time.
    /// </summary>
    private readonly HashSet<string> _addresses = new(StringComparer.Ordinal);
    /// <summary>
    /// Maps an address to its reader and its stored writer, which is the change-reporting wrapper
    /// when a callback exists. The number, boolean and text tables below follow the same shape.
    /// </summary>
    private readonly Dictionary<string, (System.Func<TWorld, long> read, System.Action<TWorld, long> write)> _integers = new(StringComparer.Ordinal);
    private readonly Dictionary<string, (System.Func<TWorld, double> read, System.Action<TWorld, double> write)> _numbers = new(StringComparer.Ordinal);
    private readonly Dictionary<string, (System.Func<TWorld, bool> read, System.Action<TWorld, bool> write)> _booleans = new(StringComparer.Ordinal);
    private readonly Dictionary<string, (System.Func<TWorld, string> read, System.Action<TWorld, string> write)> _text = new(StringComparer.Ordinal);
    /// <summary>
    /// Records of any struct type are held behind the non-generic interface, so one table serves
    /// every value type.
    /// </summary>
    private readonly Dictionary<string, IRecordBinding> _records = new(StringComparer.Ordinal);
    /// <summary>
    /// add and remove return whether the set changed; membership effects dispatch observers only
    /// when they return true.
    /// </summary>
    private readonly Dictionary<string, (System.Func<TWorld, long, bool> add, System.Func<TWorld, long, bool> remove)> _memberships = new(StringComparer.Ordinal);
    /// <summary>
    /// The writer is null for a sequence registered without one; element, fill and indexed-write
    /// bindings check for that.
    /// </summary>
    private readonly Dictionary<string, (System.Func<TWorld, int> count, System.Func<TWorld, int, long> read, System.Action<TWorld, int, long>? write)> _sequences = new(StringComparer.Ordinal);
    /// <summary>
    /// Observer slot lists per address. Aliases and element views store the same list instance as
    /// their target, so a slot added under either name is seen through both.
    /// </summary>
    private readonly Dictionary<string, List<int>> _observers = new(StringComparer.Ordinal);
    /// <summary>
    /// Edges from a field to the fields it reads from; ObserveField follows them transitively.
    /// </summary>
    private readonly Dictionary<string, List<string>> _readDependencies = new(StringComparer.Ordinal);
    /// <summary>
    /// Maps an alias or element view to the address it stands for, so observation reaches the
    /// target too.
    /// </summary>
    private readonly Dictionary<string, string> _aliases = new(StringComparer.Ordinal);
    /// <summary>
    /// Slot of the open observation scope, or -1 when no scope is open.
    /// </summary>
    private int _observing = -1;

    public FlowStateSchema(System.Action<TWorld, int>? changed = null)
    {
        _changed = changed;
    }

    /// <summary>
    /// Opens a scope in which bound conditions and observed paths record slot as an observer. Only
    /// one scope can be open at a time, the slot must be non-negative, and no scope may open after
    /// Seal.
    /// </summary>
    public void ObserveEvent(int slot)
    {
        if (slot < 0 || _observing >= 0 || _sealed)
            throw new System.InvalidOperationException("Invalid authoring dependency scope.");

        _observing = slot;
        _observationStarted = true;
    }

    public void EndObservation()
    {
        // Closes the scope without checks, so calling it with no scope open changes nothing.
        _observing = -1;
    }

    /// <summary>
    /// Requires no open scope. Builds ClockObservers by walking each event clock's observer list
    /// and keeping only the first occurrence of each slot, so a slot that watches two clocks
    /// appears once.
    /// </summary>
    public void Seal()
    {
        if (_observing >= 0)
            throw new System.InvalidOperationException("A dependency scope is still open.");

        var clockObservers = new List<int>();

        foreach (string clock in _eventClocks)
        foreach (int slot in _observers[clock])
        {
            if (!clockObservers.Contains(slot))
                clockObservers.Add(slot);
        }

        _clockObservers = clockObservers.ToArray();
        _sealed = true;

        // The trimmed lists are the same instances captured by write wrappers and membership
        // effects, so trimming only frees spare capacity and never drops a slot.
        foreach (var observers in _observers.Values)
            observers.TrimExcess();
    }

    /// <summary>Releases all address-to-dispatch indexes after every binder has captured its accessors.</summary>
    public void ReleaseAuthoring()
    {
        // Release is valid only after Seal with no scope open. Clearing the tables drops the
        // authoring indexes; delegates already compiled keep the tuples and observer lists they
        // captured, but any later lookup by address finds nothing and throws.
        if (!_sealed || _observing >= 0)
            throw new System.InvalidOperationException("Finish binding and seal the schema before releasing its authoring indexes.");

        _integers.Clear(); _integers.TrimExcess();
        _numbers.Clear(); _numbers.TrimExcess();
        _booleans.Clear(); _booleans.TrimExcess();
        _text.Clear(); _text.TrimExcess();
        _records.Clear(); _records.TrimExcess();
        _memberships.Clear(); _memberships.TrimExcess();
        _sequences.Clear(); _sequences.TrimExcess();
        _observers.Clear(); _observers.TrimExcess();
        _readDependencies.Clear(); _readDependencies.TrimExcess();
        _aliases.Clear(); _aliases.TrimExcess();
        _eventClocks.Clear(); _eventClocks.TrimExcess();
        _readOnly.Clear(); _readOnly.TrimExcess();
        _addresses.Clear(); _addresses.TrimExcess();
    }

    /// <summary>
    /// Registers a long field and returns its stored writer: with a callback, a wrapper that reads
    /// before and after the raw write and reports each observer slot only if the value changed;
    /// without one, the raw writer itself, so the nullable return never carries null.
    /// </summary>
    public System.Action<TWorld, long>? Integer(string address, System.Func<TWorld, long> read, System.Action<TWorld, long> write)
    {
        System.ArgumentNullException.ThrowIfNull(read);
        System.ArgumentNullException.ThrowIfNull(write);
        // _sealed is tested first, so a sealed schema throws without claiming the address;
        // otherwise the Add both detects a duplicate and claims the address.
        if (_sealed || !_addresses.Add(address)) throw new System.ArgumentException("A state address is sealed or already registered: " + address);

        // The list starts empty and is captured by the wrapper, so slots added later during
        // observation are reported by writes compiled earlier.
        var observers = new List<int>();
        _observers.Add(address, observers);
        var dispatch = _changed;
        System.Action<TWorld, long> changed = write;
        if (dispatch is not null)
        {
            changed = (world, value) =>
            {
                long before = read(world);
                write(world, value);
                // Comparing the re-read value, not the argument, means a writer that clamps or
                // ignores its input reports only a real stored change; writing 5 over 5 reports
                // nothing.
                if (read(world) != before) foreach (int slot in observers) dispatch(world, slot);
            };
        }

        _integers.Add(address, (read, changed));
        return changed;
    }

    /// <summary>
    /// Same registration as Integer for doubles, except that the stored writer is not returned.
    /// </summary>
    public void Number(string address, System.Func<TWorld, double> read, System.Action<TWorld, double> write)
    {
        System.ArgumentNullException.ThrowIfNull(read);
        System.ArgumentNullException.ThrowIfNull(write);
        if (_sealed || !_addresses.Add(address)) throw new System.ArgumentException("A state address is sealed or already registered: " + address);

        var observers = new List<int>();
        _observers.Add(address, observers);
        var dispatch = _changed;
        System.Action<TWorld, double> changed = write;
        if (dispatch is not null)
        {
            changed = (world, value) =>
            {
                double before = read(world);
                write(world, value);
                if (read(world) != before) foreach (int slot in observers) dispatch(world, slot);
            };
        }

        _numbers.Add(address, (read, changed));
    }

    public System.Action<TWorld, bool>? Boolean(string address, System.Func<TWorld, bool> read, System.Action<TWorld, bool> write)
    {
        System.ArgumentNullException.ThrowIfNull(read);
        System.ArgumentNullException.ThrowIfNull(write);
        if (_sealed || !_addresses.Add(address)) throw new System.ArgumentException("A state address is sealed or already registered: " + address);

        var observers = new List<int>();
        _observers.Add(address, observers);
        var dispatch = _changed;
        System.Action<TWorld, bool> changed = write;
        if (dispatch is not null)
        {
            changed = (world, value) =>
            {
                bool before = read(world);
                write(world, value);
                if (read(world) != before) foreach (int slot in observers) dispatch(world, slot);
            };
        }

        _booleans.Add(address, (read, changed));
        return changed;
    }

    /// <summary>
    /// Same registration for strings; the wrapper compares old and new text ordinally, so a change
    /// of letter case counts as a change.
    /// </summary>
    public void Text(string address, System.Func<TWorld, string> read, System.Action<TWorld, string> write)
    {
        System.ArgumentNullException.ThrowIfNull(read);
        System.ArgumentNullException.ThrowIfNull(write);
        if (_sealed || !_addresses.Add(address)) throw new System.ArgumentException("A state address is sealed or already registered: " + address);

        var observers = new List<int>();
        _observers.Add(address, observers);
        var dispatch = _changed;
        System.Action<TWorld, string> changed = write;
        if (dispatch is not null)
        {
            changed = (world, value) =>
            {
                string before = read(world);
                write(world, value);
                if (!string.Equals(read(world), before, System.StringComparison.Ordinal)) foreach (int slot in observers) dispatch(world, slot);
            };
        }

        _text.Add(address, (read, changed));
    }

    /// <summary>
    /// Type-erased operations on one record binding. Each compiles to a delegate at bind time,
    /// except Load, which writes immediately.
    /// </summary>
    private interface IRecordBinding
    {
        System.Action<TWorld> Set(JsonElement literal);
        System.Action<TWorld> Copy(IRecordBinding source);
        System.Predicate<TWorld> Equal(JsonElement literal);
        System.Predicate<TWorld> Equal(IRecordBinding source);
        void Load(TWorld world, JsonElement literal);
    }

    /// <summary>
    /// Holds the reader, the stored writer and the JSON parser of one record type; two bindings
    /// interoperate only when their value types are the same closed type.
    /// </summary>
    private sealed class RecordBinding<TValue> : IRecordBinding where TValue : struct, System.IEquatable<TValue>
    {
        private readonly System.Func<TWorld, TValue> _read;
        private readonly System.Action<TWorld, TValue> _write;
        private readonly System.Func<JsonElement, TValue> _parse;

        public RecordBinding(System.Func<TWorld, TValue> read, System.Action<TWorld, TValue> write,
            System.Func<JsonElement, TValue> parse)
        {
            _read = read; _write = write; _parse = parse;
        }

        /// <summary>
        /// Writes straight through the stored writer; record result effects use it to assign a
        /// whole value.
        /// </summary>
        public void Assign(TWorld world, TValue value) => _write(world, value);
        /// <summary>
        /// Parses the literal once at bind time, so a malformed literal fails when binding and each
        /// run writes the same value.
        /// </summary>
        public System.Action<TWorld> Set(JsonElement literal) { TValue value = _parse(literal); var assign = _write; return world => assign(world, value); }
        public System.Action<TWorld> Copy(IRecordBinding source)
        {
            // A source of another value type is refused at bind time rather than converted.
            if (source is not RecordBinding<TValue> typed)
                throw new System.ArgumentException("Record assignment requires matching concrete types.");

            // Read is private, but another instance of the same closed generic type may use it
            // here.
            System.Func<TWorld, TValue> obtain = typed.Read;
            var assign = _write;
            return world => assign(world, obtain(world));
        }

        private System.Func<TWorld, TValue> Read => _read;

        /// <summary>
        /// The expected value is parsed once; each run compares through
        /// IEquatable&lt;TValue&gt;.Equals.
        /// </summary>
        public System.Predicate<TWorld> Equal(JsonElement literal)
        {
            TValue expected = _parse(literal);
            System.Func<TWorld, TValue> obtain = _read;
            return world => obtain(world).Equals(expected);
        }

        public System.Predicate<TWorld> Equal(IRecordBinding source)
        {
            if (source is not RecordBinding<TValue> other)
                throw new System.ArgumentException("Record comparison requires matching concrete types.");

            System.Func<TWorld, TValue> left = _read, right = other.Read;
            return world => left(world).Equals(right(world));
        }

        /// <summary>
        /// Goes through the stored writer, so an imported record also reports its observers when it
        /// changes.
        /// </summary>
        public void Load(TWorld world, JsonElement literal) => _write(world, _parse(literal));
    }

    /// <summary>
    /// Registers a struct record at address and returns its stored writer. It must precede any
    /// observation, and every component must already be registered, so records are declared after
    /// their scalar parts.
    /// </summary>
    public System.Action<TWorld, TValue> Record<TValue>(string address, System.Func<TWorld, TValue> read,
        System.Action<TWorld, TValue> write, System.Func<JsonElement, TValue> parse, params string[] components)
        where TValue : struct, System.IEquatable<TValue>
    {
        System.ArgumentNullException.ThrowIfNull(read); System.ArgumentNullException.ThrowIfNull(write); System.ArgumentNullException.ThrowIfNull(parse);
        // Contains, not Add, is used here so the address is claimed only after every component has
        // been checked.
        if (_sealed || _observationStarted || _addresses.Contains(address))
            throw new System.ArgumentException("A record binding is sealed, already observed or registered: " + address);

        foreach (string component in components)
        {
            if (!_addresses.Contains(component))
                throw new System.ArgumentException("A record component has no scalar binding: " + component);
        }

        _addresses.Add(address);
        var observers = new List<int>();
        _observers.Add(address, observers);
        var dispatch = _changed;
        System.Action<TWorld, TValue> changed = write;
        if (dispatch is not null)
        {
            changed = (world, value) =>
            {
                TValue before = read(world);
                write(world, value);
                if (!read(world).Equals(before)) foreach (int slot in observers) dispatch(world, slot);
            };
        }

        _records.Add(address, new RecordBinding<TValue>(read, changed, parse));
        // The record and each component depend on each other both ways; with a record "pos" and
        // component "pos/x", observing either one also registers the slot on the other.
        foreach (string component in components)
        {
            ReadDependency(address, component);
            ReadDependency(component, address);
        }

        return changed;
    }

    /// <summary>
    /// Registers a sequence without a writer. It starts read-only and its observer list is shared
    /// later by membership effects and element views.
    /// </summary>
    public void IntegerSequence(string address, System.Func<TWorld, int> count, System.Func<TWorld, int, long> read)
    {
        System.ArgumentNullException.ThrowIfNull(count);
        System.ArgumentNullException.ThrowIfNull(read);
        if (_sealed || !_addresses.Add(address)) throw new System.ArgumentException("A state sequence is sealed or already registered: " + address);

        _sequences.Add(address, (count, read, null));
        _observers.Add(address, []);
        _readOnly.Add(address);
    }

    /// <summary>
    /// Attaches add and remove to an already registered sequence; TryAdd rejects a second
    /// membership. Lifting the read-only mark lets BindEffect accept array_add and array_remove,
    /// while the null sequence writer still makes fill and indexed writes refuse it.
    /// </summary>
    public void IntegerMembership(string address, System.Func<TWorld, long, bool> add, System.Func<TWorld, long, bool> remove)
    {
        System.ArgumentNullException.ThrowIfNull(add);
        System.ArgumentNullException.ThrowIfNull(remove);
        if (_sealed || _observationStarted || !_sequences.ContainsKey(address) || !_memberships.TryAdd(address, (add, remove)))
            throw new System.ArgumentException("Invalid, duplicate or observed membership binding.");

        _readOnly.Remove(address);
    }

    /// <summary>
    /// Registers a writable sequence; the wrapper compares only the element at the written index,
    /// so rewriting an unchanged element reports nothing.
    /// </summary>
    public void IntegerSequence(string address, System.Func<TWorld, int> count, System.Func<TWorld, int, long> read,
        System.Action<TWorld, int, long> write)
    {
        System.ArgumentNullException.ThrowIfNull(count); System.ArgumentNullException.ThrowIfNull(read); System.ArgumentNullException.ThrowIfNull(write);
        if (_sealed || !_addresses.Add(address)) throw new System.ArgumentException("A state sequence is sealed or already registered: " + address);

        var observers = new List<int>();
        _observers.Add(address, observers);
        var dispatch = _changed;
        System.Action<TWorld, int, long> changed = write;
        if (dispatch is not null)
        {
            changed = (world, index, value) =>
            {
                long before = read(world, index);
                write(world, index, value);
                if (read(world, index) != before) foreach (int slot in observers) dispatch(world, slot);
            };
        }

        _sequences.Add(address, (count, read, changed));
    }

    /// <summary>
    /// Exposes one fixed index of a sequence as an integer field. Bounds are checked on every read
    /// and write against the current count, since the count belongs to each world; index 3 on a
    /// sequence of count 3 binds but throws when used.
    /// </summary>
    public void IntegerElement(string address, string sequenceAddress, int index)
    {
        (System.Func<TWorld, int> count, System.Func<TWorld, int, long> read, System.Action<TWorld, int, long>? write) sequence;
        if (_sealed || index < 0 || !_sequences.TryGetValue(sequenceAddress, out sequence) || !_addresses.Add(address))
            throw new System.ArgumentException("Invalid or duplicate indexed element binding.");

        var valueRead = (TWorld world) =>
        {
            if (index >= sequence.count(world)) throw new System.InvalidOperationException("A bound element is outside its owning sequence.");
            return sequence.read(world, index);
        };
        var valueWrite = (TWorld world, long value) =>
        {
            if (sequence.write is null || index >= sequence.count(world)) throw new System.InvalidOperationException("A bound element is not writable in its owning sequence.");
            sequence.write(world, index, value);
        };
        // Writes go through sequence.write, which is the change-reporting wrapper of a writable
        // sequence, so the element needs no wrapper of its own.
        _integers.Add(address, (valueRead, valueWrite));
        // Sharing the sequence's list means an observer of the element is also reported on writes
        // to any other element, and an observer of the sequence on writes through the element.
        _observers.Add(address, _observers[sequenceAddress]);
        _aliases.Add(address, sequenceAddress);
        if (sequence.write is null) _readOnly.Add(address);
    }

    /// <summary>
    /// Registers a second name for an existing field. The target is found through _observers, so
    /// any registered kind qualifies; the observer list is shared and the binding, read-only mark,
    /// event-clock mark and membership are copied, so the alias answers like its target in every
    /// lookup.
    /// </summary>
    public void Alias(string address, string target)
    {
        if (_sealed || !_observers.TryGetValue(target, out var observers) || _addresses.Contains(address))
            throw new System.ArgumentException("Invalid or duplicate field alias.");

        _addresses.Add(address);
        _observers.Add(address, observers);
        _aliases.Add(address, target);
        // Kinds are tried in a fixed order; a target that is none of the scalar or record kinds is
        // looked up as a sequence.
        if (_integers.TryGetValue(target, out var integer)) _integers.Add(address, integer);
        else if (_numbers.TryGetValue(target, out var number)) _numbers.Add(address, number);
        else if (_booleans.TryGetValue(target, out var boolean)) _booleans.Add(address, boolean);
        else if (_text.TryGetValue(target, out var text)) _text.Add(address, text);
        else if (_records.TryGetValue(target, out var record)) _records.Add(address, record);
        else _sequences.Add(address, _sequences[target]);

        if (_readOnly.Contains(target)) _readOnly.Add(address);
        if (_eventClocks.Contains(target)) _eventClocks.Add(address);
        if (_memberships.TryGetValue(target, out var membership)) _memberships.Add(address, membership);
    }

    /// <summary>
    /// Declares that address reads from source. Both must be registered and no observation may have
    /// started. A repeated edge is ignored, and edges are one-way unless added both ways as Record
    /// does.
    /// </summary>
    public void ReadDependency(string address, string source)
    {
        if (_sealed || _observationStarted || !_addresses.Contains(address) || !_addresses.Contains(source))
            throw new System.ArgumentException("Read dependencies must name declared fields before program compilation.");

        if (!_readDependencies.TryGetValue(address, out var sources))
            _readDependencies.Add(address, sources = []);
        if (!sources.Contains(source)) sources.Add(source);
    }

    /// <summary>
    /// Adds the open slot to the field's observers, then walks aliases and read dependencies
    /// depth-first with a stack, adding the slot to every field reached. With no open scope, or for
    /// an unknown address, it does nothing.
    /// </summary>
    private void ObserveField(string address)
    {
        if (_observing < 0 || !_observers.TryGetValue(address, out var observers)) return;

        if (!observers.Contains(_observing)) observers.Add(_observing);
        // A plain field with no outgoing edges stops here, its own list already updated.
        if (!_readDependencies.ContainsKey(address) && !_aliases.ContainsKey(address)) return;

        var pending = new Stack<string>();
        var visited = new HashSet<string>(StringComparer.Ordinal);
        pending.Push(address);
        while (pending.TryPop(out string? current))
        {
            // The visited set stops the walk on cycles, which Record creates between itself and
            // each of its components.
            if (!visited.Add(current)) continue;

            List<int> dependents = _observers[current];
            if (!dependents.Contains(_observing)) dependents.Add(_observing);
            if (_aliases.TryGetValue(current, out string? target)) pending.Push(target);
            if (_readDependencies.TryGetValue(current, out List<string>? sources))
                foreach (string source in sources) pending.Push(source);
        }
    }

    /// <summary>Registers a derived boolean view. It drives presentation but cannot receive script writes.</summary>
    public void ReadOnlyBoolean(string address, System.Func<TWorld, bool> read)
    {
        // The throwing writer is still wrapped, so a write that reaches it throws before any
        // report; the read-only mark makes loads and effects refuse the address at bind or load
        // time instead.
        Boolean(address, read, (_, _) => throw new System.InvalidOperationException("A derived boolean view cannot be assigned."));
        _readOnly.Add(address);
    }

    public void ReadOnlyText(string address, System.Func<TWorld, string> read)
    {
        // Same as ReadOnlyBoolean for text.
        Text(address, read, (_, _) => throw new System.InvalidOperationException("A derived text view cannot be assigned."));
        _readOnly.Add(address);
    }

    /// <summary>Registers a game-owned source clock. Only event publication advances it; schema writes cannot.</summary>
    public void ReadOnlyInteger(string address, System.Func<TWorld, long> read, bool advancesWithEventClock = false)
    {
        // The throwing writer blocks every write through the schema; the value changes only
        // through read as supplied.
        Integer(address, read, (_, _) => throw new System.InvalidOperationException("A source clock cannot be assigned."));
        _readOnly.Add(address);
        // Marking the address lets Seal include the slots that observe it in ClockObservers.
        if (advancesWithEventClock) _eventClocks.Add(address);
    }

    /// <summary>
    /// Writes one imported JSON value at once through the stored writer, so observers are reported
    /// as for any write. Kinds are tried as integer, number, boolean, text, then record; sequences
    /// and unknown addresses throw.
    /// </summary>
    public void LoadValue(TWorld world, string address, JsonElement value)
    {
        if (_readOnly.Contains(address))
            throw new System.ArgumentException("An imported field is read-only: " + address);

        if (_integers.TryGetValue(address, out var integer))
        {
            // An integer literal is used as is; otherwise the value is read as a double and
            // accepted only if finite, whole and within range, so 4.0 gives 4 while 4.5 or 1e300
            // throws.
            if (value.TryGetInt64(out long whole)) integer.write(world, whole);
            else
            {
                double fractional = value.GetDouble();
                // The upper test is >= because long.MaxValue compares as 2^63 in double, which
                // does not fit a long.
                if (!double.IsFinite(fractional) || fractional != System.Math.Truncate(fractional) ||
                    fractional < long.MinValue || fractional >= long.MaxValue)
                    throw new System.ArgumentException("Invalid imported integer.");
                integer.write(world, (long)fractional);
            }
        }
        else if (_numbers.TryGetValue(address, out var number))
        {
            // NaN and infinities are refused.
            double imported = value.GetDouble();
            if (!double.IsFinite(imported)) throw new System.ArgumentException("Invalid imported number.");
            number.write(world, imported);
        }
        else if (_booleans.TryGetValue(address, out var boolean)) boolean.write(world, value.GetBoolean());
        else if (_text.TryGetValue(address, out var text)) text.write(world, value.GetString() ?? throw new System.ArgumentException("Null imported text."));
        else if (_records.TryGetValue(address, out var record)) record.Load(world, value);
        else throw new System.ArgumentException("No imported state binding: " + address);
    }

    /// <summary>
    /// Joins a JSON array into a '/'-separated address, keeping strings and formatting integers
    /// with the invariant culture: ["party", 2, "hp"] becomes "party/2/hp". A non-string component
    /// must be a JSON integer, or GetInt64 throws.
    /// </summary>
    protected string Address(JsonElement path)
    {
        var parts = new string[path.GetArrayLength()];
        int index = 0;
        foreach (JsonElement p in path.EnumerateArray())
        {
            parts[index++] = p.ValueKind == JsonValueKind.String ? p.GetString()! : p.GetInt64().ToString(CultureInfo.InvariantCulture);
            // A component holding '/' is refused because ["a/b"] would join to the same address as
            // ["a", "b"].
            if (parts[index - 1].Contains('/')) throw new System.ArgumentException("A field path contains an ambiguous component.");
        }
        return string.Join('/', parts[..index]);
    }

    /// <summary>
    /// The lookup happens before observing, so an unknown address throws without registering a
    /// slot; observe records the open slot only when asked.
    /// </summary>
    protected System.Func<TWorld, long> IntegerPath(JsonElement path, bool observe = false)
    {
        string address = Address(path);
        if (!_integers.TryGetValue(address, out var integer)) throw new System.ArgumentException("No integer state binding: " + address);
        if (observe) ObserveField(address);
        return integer.read;
    }

    /// <summary>
    /// component appends a sub-address, as orbit does with "x", "y" and "z". Observation happens
    /// before the lookup here, and integer fields are accepted and widened to double.
    /// </summary>
    protected System.Func<TWorld, double> NumberPath(JsonElement path, bool observe = false, string? component = null)
    {
        string address = Address(path) + (component is null ? "" : "/" + component);
        if (observe) ObserveField(address);
        if (_numbers.TryGetValue(address, out var number)) return number.read;
        if (_integers.TryGetValue(address, out var integer)) return world => integer.read(world);

        throw new System.ArgumentException("No numeric state binding: " + address);
    }

    /// <summary>
    /// Observes before the lookup, then requires a boolean binding.
    /// </summary>
    protected System.Func<TWorld, bool> BooleanPath(JsonElement path, bool observe = false)
    {
        string address = Address(path);
        if (observe) ObserveField(address);
        if (!_booleans.TryGetValue(address, out var boolean)) throw new System.ArgumentException("No boolean state binding: " + address);
        return boolean.read;
    }

    /// <summary>
    /// Observes before the lookup, then requires a text binding.
    /// </summary>
    protected System.Func<TWorld, string> TextPath(JsonElement path, bool observe = false)
    {
        string address = Address(path);
        if (observe) ObserveField(address);
        if (!_text.TryGetValue(address, out var text)) throw new System.ArgumentException("No text state binding: " + address);
        return text.read;
    }

    /// <summary>
    /// Uses the same whole-number rules as LoadValue: 7 and 7.0 give 7, 7.5 throws. The value is
    /// fixed at bind time and the delegate ignores the world.
    /// </summary>
    protected System.Func<TWorld, long> IntegerLiteral(JsonElement authored)
    {
        long literal;
        if (!authored.TryGetInt64(out literal))
        {
            double floating = authored.GetDouble();
            if (!double.IsFinite(floating) || floating != System.Math.Truncate(floating) || floating < long.MinValue || floating >= long.MaxValue)
                throw new System.ArgumentException("An integer literal is fractional or out of range.");
            literal = (long)floating;
        }

        return _ => literal;
    }

    /// <summary>
    /// Fixed at bind time; NaN and infinities are refused.
    /// </summary>
    protected System.Func<TWorld, double> NumberLiteral(JsonElement authored)
    {
        double literal = authored.GetDouble();
        if (!double.IsFinite(literal)) throw new System.ArgumentException("A numeric literal is not finite.");
        return _ => literal;
    }

    /// <summary>
    /// Resolves an integer operand in one of three forms: value_path reads a field, value is a
    /// literal, and index_path with value_path reads the sequence at value_path at the position
    /// held by the integer field at index_path.
    /// </summary>
    protected System.Func<TWorld, long> IntegerValue(JsonElement expression, bool observe = false)
    {
        if (!expression.TryGetProperty("index_path", out var index))
            return expression.TryGetProperty("value_path", out var path) ? IntegerPath(path, observe) : IntegerLiteral(expression.GetProperty("value"));

        string collection = Address(expression.GetProperty("value_path"));
        if (!_sequences.TryGetValue(collection, out var sequence)) throw new System.ArgumentException("No indexed integer binding: " + collection);
        // Both the sequence and the index field are observed when asked, so a change to either
        // reaches the slot.
        if (observe) ObserveField(collection);
        var read = IntegerPath(index, observe);
        bool hasDefault = expression.TryGetProperty("default", out var fallback);
        var defaultRead = hasDefault ? IntegerLiteral(fallback) : null;
        return world =>
        {
            long selected = read(world);
            // With the index field at 5 and a sequence count of 3, the read returns the default
            // literal if one was given and throws otherwise. The check runs before the int cast,
            // so a value beyond int range is never truncated into a valid index.
            if (selected < 0 || selected >= sequence.count(world))
            {
                if (!hasDefault) throw new System.InvalidOperationException("An indexed read is outside the owning sequence.");
                return defaultRead!(world);
            }
            return sequence.read(world, (int)selected);
        };
    }

    /// <summary>
    /// Indexed reads go through IntegerValue and are widened; a plain value_path may name a number
    /// or integer field, and value is a number literal.
    /// </summary>
    protected System.Func<TWorld, double> NumberValue(JsonElement expression, bool observe = false)
    {
        if (expression.TryGetProperty("index_path", out var index))
        {
            var read = IntegerValue(expression, observe);
            return world => read(world);
        }

        return expression.TryGetProperty("value_path", out var path)
            ? NumberPath(path, observe)
            : NumberLiteral(expression.GetProperty("value"));
    }

    /// <summary>
    /// Returns a tick-count reader for a wait command. Every property of the command, of args and
    /// of args_from is checked against a fixed set, so an unknown name fails at bind time.
    /// </summary>
    public System.Func<TWorld, long> BindDelay(JsonElement command)
    {
        foreach (var required in command.EnumerateObject())
        {
            if (required.Name is not ("type" or "args" or "args_from" or "await"))
                throw new System.ArgumentException("Unbound delay property: " + required.Name);
        }
        // Anything other than type "wait" is refused.
        if (command.GetProperty("type").GetString() is not "wait")
            throw new System.ArgumentException("A clock binding requires a wait command.");

        var arguments = command.GetProperty("args");
        foreach (JsonProperty argument in arguments.EnumerateObject())
        {
            if (argument.Name is not ("ticks" or "pause_clock"))
                throw new System.ArgumentException("Unbound delay argument: " + argument.Name);
        }
        // GetBoolean throws on a non-boolean, so a mistyped pause_clock fails here.
        if (arguments.TryGetProperty("pause_clock", out var pause)) _ = pause.GetBoolean();

        // args_from.ticks, when present, takes the count from a field; args_from without ticks
        // falls through to the literal in args.
        if (command.TryGetProperty("args_from", out var from))
        {
            foreach (JsonProperty operand in from.EnumerateObject())
                if (operand.Name != "ticks") throw new System.ArgumentException("Unbound delay operand: " + operand.Name);
            if (from.TryGetProperty("ticks", out var ticksPath))
            {
                string address = Address(ticksPath);
                // An integer source is read each run and a negative count throws then.
                if (_integers.TryGetValue(address, out var integer))
                    return world =>
                    {
                        long ticks = integer.read(world);
                        if (ticks < 0) throw new System.InvalidOperationException("A source wait cannot be negative.");
                        return ticks;
                    };

                // A number source must hold a finite, non-negative whole value below 2^63 at each
                // run.
                if (_numbers.TryGetValue(address, out var number))
                    return world =>
                    {
                        double value = number.read(world);
                        if (!double.IsFinite(value) || value < 0 || value != System.Math.Truncate(value) || value >= long.MaxValue)
                            throw new System.InvalidOperationException("A source wait must contain nonnegative whole ticks.");
                        return (long)value;
                    };

                throw new System.ArgumentException("No source-clock operand binding: " + address);
            }
        }

        // A literal count is checked once: 30 and 30.0 give 30, while -1 or 2.5 throw at bind
        // time.
        double authored = arguments.GetProperty("ticks").GetDouble();
        if (!double.IsFinite(authored) || authored < 0 || authored != System.Math.Truncate(authored) || authored >= long.MaxValue)
            throw new System.ArgumentException("A source wait must contain nonnegative whole ticks.");

        long ticks = (long)authored;
        return _ => ticks;
    }

    /// <summary>
    /// Compiles one mutation. "require" is handled before the read-only check because it only
    /// reads. Other operations pass a per-operation property whitelist, then are dispatched by
    /// operation and by the target's kind in a fixed order, and the first matching branch builds
    /// the delegate.
    /// </summary>
    public virtual System.Action<TWorld> BindEffect(JsonElement effect)
    {
        string address = Address(effect.GetProperty("path"));
        string operation = effect.GetProperty("op").GetString()!;

        // With minimum 0 and maximum 100, a field holding 120 or NaN throws the authored message
        // at run time; the read accepts number or integer fields.
        if (operation == "require")
        {
            foreach (var option in effect.EnumerateObject())
                if (option.Name is not ("op" or "path" or "minimum" or "maximum" or "message"))
                    throw new System.ArgumentException("Unbound range requirement: " + option.Name);

            var read = NumberPath(effect.GetProperty("path"));
            double minimum = effect.GetProperty("minimum").GetDouble(), maximum = effect.GetProperty("maximum").GetDouble();
            string message = effect.GetProperty("message").GetString() ?? throw new System.ArgumentException("A range requirement needs its diagnostic.");
            // The bounds must be finite and ordered and the message non-empty, or binding fails.
            if (!double.IsFinite(minimum) || !double.IsFinite(maximum) || minimum > maximum || message.Length == 0)
                throw new System.ArgumentException("Invalid required value range.");
            return world =>
            {
                double value = read(world);
                if (!double.IsFinite(value) || value < minimum || value > maximum) throw new System.InvalidOperationException(message);
            };
        }

        // Every mutating operation below is refused on a read-only target.
        if (_readOnly.Contains(address))
            throw new System.ArgumentException($"A mutation targets a read-only field: {address}");

        // op and path are accepted for every operation; any other property must belong to the
        // chosen operation, and an unknown operation accepts nothing else.
        foreach (System.Text.Json.JsonProperty option in effect.EnumerateObject())
        {
            if (option.Name is not ("op" or "path") && !(operation switch
            {
                "set" => option.Name == "value",
                "copy" => option.Name is "value_path" or "index_path" or "scale" or "offset" or "signed" or "rounding" or "bits" or "default" or "target_index_path",
                "add" => option.Name is "value" or "minimum" or "maximum",
                "math" => option.Name is "value" or "value_path" or "operator" or "bits" or "signed" or "minimum" or "maximum",
                "wave" => option.Name is "shape" or "phase" or "phase_path" or "amplitude" or "amplitude_path" or "period" or "signed" or "quantum" or "rounding" or "bits",
                "random" => option.Name is "maximum" or "seed_path",
                "angle" => option.Name is "y_path" or "x_path" or "signed" or "table_path" or "bits" or "x" or "y",
                "orbit" => option.Name is "origin_path" or "heading_path" or "pitch_path" or "distance_path",
                "array_fill" => option.Name is "value_path" or "value",
                "array_find" => option.Name is "value_path" or "needle_path" or "value",
                "array_set" => option.Name is "index_path" or "value_path" or "value",
                "array_add" => option.Name is "value_path" or "value" or "unique" or "maximum_count",
                "array_remove" => option.Name is "value_path" or "value",
                _ => false }))
                throw new System.ArgumentException("Unbound mutation property: " + option.Name);
        }
        // The performed operation owns every parameter it accepts; any other property fails at bind time.
        if (effect.TryGetProperty("default", out _) && !effect.TryGetProperty("index_path", out _))
            throw new System.ArgumentException("A default requires an indexed source read.");

        // Membership mutations need a sequence with a bound membership; array_add must also state
        // unique: true.
        if (operation is "array_add" or "array_remove")
        {
            if (!_memberships.TryGetValue(address, out var owner))
                throw new System.ArgumentException("A membership mutation has no bound owner.");
            bool adding = operation == "array_add";
            if (adding && (!effect.TryGetProperty("unique", out var unique) || !unique.GetBoolean()))
                throw new System.ArgumentException("A membership owner requires unique entries.");
            // maximum_count defaults to int.MaxValue; GetInt32 rejects larger values and a
            // negative one is refused.
            int maximum = effect.TryGetProperty("maximum_count", out var limit) ? limit.GetInt32() : int.MaxValue;
            if (maximum < 0) throw new System.ArgumentException("Invalid membership capacity.");
            var count = _sequences[address].count;
            // The entry is resolved through IntegerValue, so it may be a literal, a field or an
            // indexed read.
            var value = IntegerValue(effect);
            var mutate = adding ? owner.add : owner.remove;
            var dispatch = _changed; var observers = _observers[address];
            return world =>
            {
                long entry = value(world);
                // A full set is skipped silently after the entry is read; with maximum_count 4 and
                // count 4 nothing changes and nothing is reported.
                if (adding && count(world) >= maximum) return;
                // The membership functions bypass any wrapped writer, so this branch reports the
                // sequence's observers itself, and only when the set changed.
                if (mutate(world, entry) && dispatch is not null) foreach (int slot in observers) dispatch(world, slot);
            };
        }

        // Writes amplitude times a sine or cosine of the phase taken as a fraction of period, then
        // passes the product through BindNumberAssignment.
        if (operation == "wave")
        {
            var shapeName = effect.GetProperty("shape").GetString();
            System.Func<double, double> shape = shapeName switch
            {
                "sine" => System.Math.Sin,
                "cosine" => System.Math.Cos,
                _ => throw new System.ArgumentException("Unknown wave shape.")
            };

            bool hasPhasePath = effect.TryGetProperty("phase_path", out var phasePath),
                hasPhaseValue = effect.TryGetProperty("phase", out var phaseValue);
            // Exactly one of phase_path and phase must be given.
            if (hasPhasePath == hasPhaseValue) throw new System.ArgumentException("A wave needs exactly one phase operand.");
            var phase = hasPhasePath ? NumberPath(phasePath) : NumberLiteral(phaseValue);

            // Absent amplitude defaults to one.
            bool hasAmplitudePath = effect.TryGetProperty("amplitude_path", out var amplitudePath),
                hasAmplitudeValue = effect.TryGetProperty("amplitude", out var amplitudeValue);
            if (hasAmplitudePath && hasAmplitudeValue)
                throw new System.ArgumentException("A wave has duplicate amplitude operands.");
            var amplitude = hasAmplitudePath ? NumberPath(amplitudePath)
                : hasAmplitudeValue ? NumberLiteral(amplitudeValue)
                : (_ => 1d);
            // The period defaults to 2π, so the phase is then used as radians, reduced by whole
            // turns.
            double wavePeriod = effect.TryGetProperty("period", out var periodElement) ? periodElement.GetDouble() : 2d * System.Math.PI;
            double quantum = effect.TryGetProperty("quantum", out var quantumElement) ? quantumElement.GetDouble() : 0d;
            if (!double.IsFinite(wavePeriod) || wavePeriod <= 0 || !double.IsFinite(quantum) || quantum < 0)
                throw new System.ArgumentException("Invalid wave period or quantization.");

            // Built from the same effect, so scale, offset, rounding, bounds and bits still apply
            // to the wave times the amplitude.
            var assign = BindNumberAssignment(effect);
            return world =>
            {
                double cycle = phase(world), scale = amplitude(world);
                if (!double.IsFinite(cycle) || !double.IsFinite(scale)) throw new System.InvalidOperationException("A wave operand is not finite.");
                // A phase of 3 with period 4 gives 3 % 4 / 4 = 0.75 of a turn, 1.5π, and sine
                // yields -1. A negative phase keeps its sign under %, which the periodic shape
                // absorbs.
                double wave = shape(cycle % wavePeriod / wavePeriod * (2d * System.Math.PI));
                // With quantum 0.25, a wave of 0.34 becomes 1.36, rounds to 1 and ends as 0.25; a
                // quantum of 0 skips this step.
                if (quantum > 0) wave = System.Math.Round(wave / quantum, System.MidpointRounding.AwayFromZero) * quantum;
                assign(world, wave * scale);
            };
        }

        // Places a three-component position at distance from an origin, turned by heading and
        // lifted by pitch.
        if (operation == "orbit")
        {
            var origin = effect.GetProperty("origin_path");
            // The origin's components are read from the addresses origin/x, origin/y and origin/z,
            // each a number or integer field.
            var originX = NumberPath(origin, component: "x");
            var originY = NumberPath(origin, component: "y");
            var originZ = NumberPath(origin, component: "z");
            var heading = NumberPath(effect.GetProperty("heading_path"));
            var pitch = NumberPath(effect.GetProperty("pitch_path"));
            var distance = NumberPath(effect.GetProperty("distance_path"));

            // The destination must be a record whose x, y and z parts are number bindings; integer
            // components are not accepted here.
            if (!_records.ContainsKey(address) || !_numbers.TryGetValue(address + "/x", out var targetX)
                || !_numbers.TryGetValue(address + "/y", out var targetY) || !_numbers.TryGetValue(address + "/z", out var targetZ))
                throw new System.ArgumentException("An orbit needs a concrete three-component position binding.");
            if (_readOnly.Contains(address + "/x") || _readOnly.Contains(address + "/y") || _readOnly.Contains(address + "/z"))
                throw new System.ArgumentException("An orbit destination is read-only.");

            return world =>
            {
                // With heading 0, pitch 0 and distance 10, x and y equal the origin and z is the
                // origin plus 10; a heading of π/2 moves the 10 onto x instead.
                double theta = heading(world), phi = pitch(world), radius = distance(world);
                double horizontal = System.Math.Cos(phi) * radius;
                double x = originX(world) + System.Math.Sin(theta) * horizontal;
                double y = originY(world) + System.Math.Sin(phi) * radius;
                double z = originZ(world) + System.Math.Cos(theta) * horizontal;
                if (!double.IsFinite(x) || !double.IsFinite(y) || !double.IsFinite(z))
                    throw new System.InvalidOperationException("An orbit requires finite coordinates, angles and distance.");
                // Each component is written through its own stored writer, so each changed
                // component reports its own observers.
                targetX.write(world, x); targetY.write(world, y); targetZ.write(world, z);
            };
        }

        // Writes into an integer field a value looked up in the sequence at table_path, using x
        // and y from fields or literals.
        if (operation == "angle")
        {
            if (!_integers.TryGetValue(address, out var angleTarget))
                throw new System.ArgumentException("An angle needs an integer result binding: " + address);
            if (!_sequences.TryGetValue(Address(effect.GetProperty("table_path")), out var octant))
                throw new System.ArgumentException("An angle needs an ordered integer octant table.");
            var readY = effect.TryGetProperty("y_path", out var yPath) ? IntegerPath(yPath) : IntegerLiteral(effect.GetProperty("y"));
            var readX = effect.TryGetProperty("x_path", out var xPath) ? IntegerPath(xPath) : IntegerLiteral(effect.GetProperty("x"));
            // Width defaults to 16 bits; for 16 the mask is 0xFFFF, the sign bit 0x8000 and the
            // modulus 0x10000.
            int angleBits = effect.TryGetProperty("bits", out var bits) ? bits.GetInt32() : 16;
            if (angleBits is < 1 or > 32) throw new System.ArgumentException("Invalid integer width.");
            bool angleSigned = effect.TryGetProperty("signed", out var signed) && signed.GetBoolean();
            long angleMask = (1L << angleBits) - 1, angleSignBit = 1L << angleBits - 1, angleModulus = 1L << angleBits;
            return world =>
            {
                // Operands must fit an int; their signs are noted and magnitudes used from here
                // on.
                long y = readY(world), x = readX(world);
                if (y is < int.MinValue or > int.MaxValue || x is < int.MinValue or > int.MaxValue)
                    throw new System.InvalidOperationException("Angle operands exceed source width.");
                bool xNegative = x < 0, yNegative = y < 0;
                if (xNegative) x = -x;
                if (yNegative) y = -y;
                long value = 0;
                if (x != 0 || y != 0)
                {
                    // The smaller magnitude over the larger, scaled by 1024, indexes the table: x
                    // 3 and y 4 give (3 << 10) / 4 = 768. When x equals y the ratio is 1024, so
                    // the table needs at least 1025 entries or the lookup throws.
                    bool yLess = y < x; long lower = yLess ? y : x; long upper = yLess ? x : y;
                    long ratio = (lower & 0x7fe00000) != 0 ? lower / (upper >> 10) : (lower << 10) / upper;
                    if (ratio < 0 || ratio >= octant.count(world)) throw new System.InvalidOperationException("An angle ratio is outside its octant table.");
                    value = octant.read(world, (int)ratio);
                    // The table entry is then reflected in steps: subtracted from 1024 when y is
                    // not below x, subtracted from 2048 when x was negative, and negated when y
                    // was negative. x and y both 0 give 0.
                    if (!yLess) value = 1024 - value;
                    if (xNegative) value = 2048 - value;
                    if (yNegative) value = -value;
                }
                // With 16 bits signed, -512 masks to 65024, which is at least 32768, and becomes
                // -512 again; unsigned it stays 65024.
                value &= angleMask;
                if (angleSigned && value >= angleSignBit) value -= angleModulus;
                angleTarget.write(world, value);
            };
        }

        // Applies one integer operator to an integer or number field, then clamps, masks to a
        // width and optionally sign-extends.
        if (operation == "math")
        {
            // Numbers intentionally reinterpret authored state as 32-bit machine words.
            System.Func<TWorld, long> obtain; System.Action<TWorld, long> assign;
            if (_integers.TryGetValue(address, out var mathTarget)) { obtain = mathTarget.read; assign = mathTarget.write; }
            else if (_numbers.TryGetValue(address, out var targetNumber))
            {
                // A number target must hold a whole value between int.MinValue and uint.MaxValue,
                // so both signed and unsigned 32-bit words pass.
                obtain = world =>
                {
                    double value = targetNumber.read(world);
                    if (!double.IsFinite(value) || value != System.Math.Truncate(value) || value < int.MinValue || value > uint.MaxValue)
                        throw new System.InvalidOperationException("A source integer operation requires a whole 32-bit operand.");
                    return (long)value;
                };
                assign = (world, value) => targetNumber.write(world, value);
            }
            else throw new System.ArgumentException("No integer-operation target binding: " + address);

            // The right operand goes through IntegerValue, so a value key must be an integer
            // literal.
            var right = IntegerValue(effect);
            int opcode = effect.GetProperty("operator").GetString() switch
            {
                "add" => 0, "sub" => 1, "mul" => 2, "div" => 3, "bit_and" => 4, "bit_or" => 5,
                "bit_xor" => 6, "set_bit" => 7, "clear_bit" => 8, "shift_left" => 9, "shift_right" => 10, "mod" => 11,
                var name => throw new System.ArgumentException("Unknown integer operation: " + name)
            };
            // Width defaults to 16 bits and must lie between 1 and 32.
            int bits = effect.TryGetProperty("bits", out var width) ? width.GetInt32() : 16;
            if (bits is < 1 or > 32) throw new System.ArgumentException("Invalid integer width.");
            bool signed = effect.TryGetProperty("signed", out var signedWidth) && signedWidth.GetBoolean();
            long minimum = effect.TryGetProperty("minimum", out var lower) ? lower.GetInt64() : long.MinValue;
            long maximum = effect.TryGetProperty("maximum", out var upper) ? upper.GetInt64() : long.MaxValue;
            // Bounds are allowed only for add and sub; any other operator with a minimum or
            // maximum is refused.
            if (minimum > maximum || opcode > 1 && (minimum != long.MinValue || maximum != long.MaxValue))
                throw new System.ArgumentException("Invalid integer arithmetic bounds.");
            long mask = (1L << bits) - 1, signBit = 1L << bits - 1, modulus = 1L << bits;
            return world =>
            {
                long left = obtain(world), value = right(world);
                // Both operands must lie between int.MinValue and uint.MaxValue at run time.
                if (left is < int.MinValue or > uint.MaxValue || value is < int.MinValue or > uint.MaxValue)
                    throw new System.InvalidOperationException("Integer operands exceed source width.");
                // Shift counts must be between 0 and 31.
                if (opcode >= 9 && opcode <= 10 && (value < 0 || value > 31))
                    throw new System.InvalidOperationException("Invalid integer shift.");
                // mul and shift_left are masked to 32 bits before the clamp; div by zero throws
                // DivideByZeroException, while mod by zero leaves the left operand; set_bit and
                // clear_bit use the low five bits of the right operand.
                long result = opcode switch
                {
                    0 => left + value, 1 => left - value, 2 => left * value & uint.MaxValue, 3 => left / value,
                    4 => left & value, 5 => left | value, 6 => left ^ value, 7 => left | 1L << ((int)value & 31),
                    8 => left & ~(1L << ((int)value & 31)), 9 => left << (int)value & uint.MaxValue,
                    10 => left >> (int)value, _ => value == 0 ? left : left % value
                };
                // With 8 bits signed, add of 100 and 50 gives 150, masks to 150, and being at
                // least 128 becomes -106; with maximum 120 the clamp first gives 120, which stays.
                result = System.Math.Clamp(result, minimum, maximum) & mask;
                if (signed && result >= signBit) result -= modulus;
                assign(world, result);
            };
        }

        // A record target accepts only set with a literal, or copy from another record of the same
        // value type.
        if (_records.TryGetValue(address, out var record))
        {
            foreach (var option in effect.EnumerateObject())
                if (option.Name is not ("op" or "path" or "value" or "value_path"))
                    throw new System.ArgumentException("Record assignment has scalar options.");
            if (operation == "set") return record.Set(effect.GetProperty("value"));
            if (operation == "copy" && _records.TryGetValue(Address(effect.GetProperty("value_path")), out var source))
                return record.Copy(source);
            throw new System.ArgumentException($"Unbound record mutation: {operation} -> {address}");
        }

        // The replacement is read once per run and then written to every index in order; each
        // write goes through the sequence's wrapper and reports only when that element changed.
        if (operation == "array_fill")
        {
            if (!_sequences.TryGetValue(address, out var entries) || entries.write is null)
                throw new System.ArgumentException("A fill requires a mutable ordered owner.");
            var value = IntegerValue(effect);
            return world =>
            {
                long replacement = value(world);
                // The count is read once, before the loop.
                for (int slot = entries.count(world), index = 0; index < slot; index++)
                    entries.write!(world, index, replacement);
            };
        }

        // Writes the index of the first matching element, or -1 when none matches or the sequence
        // is empty.
        if (operation == "array_find")
        {
            if (!_integers.TryGetValue(address, out var result))
                throw new System.ArgumentException("An array search needs an integer result binding.");
            string view = Address(effect.GetProperty("value_path"));
            if (!_sequences.TryGetValue(view, out var entries))
                throw new System.ArgumentException("An array search needs an ordered integer view.");
            // The needle comes from needle_path if present, otherwise from the value literal.
            var needle = effect.TryGetProperty("needle_path", out var path)
                ? IntegerPath(path) : IntegerLiteral(effect.GetProperty("value"));
            return world =>
            {
                long expected = needle(world), found = -1;
                for (int i = 0, count = entries.count(world); i < count; i++)
                {
                    if (entries.read(world, i) == expected) { found = i; break; }
                }
                result.write(world, found);
            };
        }

        // Covers array_set and any copy that names target_index_path; records are matched earlier,
        // so this branch handles sequence targets only.
        if (operation == "array_set" || effect.TryGetProperty("target_index_path", out _))
        {
            if (!_sequences.TryGetValue(address, out var entries) || entries.write is null)
                throw new System.ArgumentException("An indexed write needs a mutable ordered view.");
            // A copy reaching here accepts only op, path, target_index_path and value_path.
            if (operation != "array_set")
            {
                foreach (System.Text.Json.JsonProperty option in effect.EnumerateObject())
                    if (option.Name is not ("op" or "path" or "target_index_path" or "value_path"))
                        throw new System.ArgumentException("Unbound indexed copy option: " + option.Name);
            }

            // The target index comes from an integer field; array_set takes its value from
            // value_path or a literal, while the copy form uses IntegerValue.
            var selected = IntegerPath(effect.GetProperty(operation == "array_set" ? "index_path" : "target_index_path"));
            var read = operation == "array_set"
                ? effect.TryGetProperty("value_path", out var valuePath) ? IntegerPath(valuePath) : IntegerLiteral(effect.GetProperty("value"))
                : IntegerValue(effect);
            return world =>
            {
                long slot = selected(world);
                // The index is checked against the current count on every run; out-of-range
                // indexes throw instead of growing the sequence.
                if (slot < 0 || slot >= entries.count(world)) throw new System.InvalidOperationException("An indexed write is outside the owning sequence.");
                entries.write!(world, (int)slot, read(world));
            };
        }

        // Advances an integer seed field and writes a draw between 0 and maximum into an integer
        // or number field.
        if (operation == "random")
        {
            System.Action<TWorld, long> assign;
            if (_integers.TryGetValue(address, out var integerResult)) assign = integerResult.write;
            else if (_numbers.TryGetValue(address, out var numberResult))
                assign = (world, value) => numberResult.write(world, value);
            else throw new System.ArgumentException("A random draw needs a numeric result binding.");
            string seedAddress = Address(effect.GetProperty("seed_path"));
            // The seed must be a writable integer field, since each draw writes the next state
            // back to it.
            if (_readOnly.Contains(seedAddress) || !_integers.TryGetValue(seedAddress, out var seed))
                throw new System.ArgumentException("A random draw needs an owned writable integer seed.");
            long maximum = effect.GetProperty("maximum").GetInt64();
            // maximum must lie between 0 and int.MaxValue - 1.
            if (maximum is < 0 or > int.MaxValue - 1) throw new System.ArgumentException("Invalid random draw maximum.");
            return world =>
            {
                // Parenthesise the unsigned conversion. In unchecked C# it binds to seed.read, not the sum.
                uint state = ((uint)seed.read(world)) * 1103515245u + 12345u;
                // Preserve the ordered seed while drawing the high 15 bits, avoiding low-bit bias.
                seed.write(world, state);
                // Fifteen bits of the new state give a draw from 0 to 32767, scaled onto 0 to
                // maximum; with maximum 5, a draw of 0 gives 0 and 32767 gives 32767 * 6 >> 15 =
                // 5.
                assign(world, (state >> 16 & 0x7fff) * (maximum + 1) >> 15);
            };
        }

        // A boolean target accepts only set with a literal, or copy from another boolean field.
        if (_booleans.TryGetValue(address, out var booleanTarget))
        {
            foreach (var option in effect.EnumerateObject())
                if (option.Name is not ("op" or "path" or "value" or "value_path"))
                    throw new System.ArgumentException("A boolean mutation has numeric options.");

            if (operation == "set")
            {
                bool value = effect.GetProperty("value").GetBoolean();
                return world => booleanTarget.write(world, value);
            }

            if (operation == "copy" && _booleans.TryGetValue(Address(effect.GetProperty("value_path")), out var source))
                return world => booleanTarget.write(world, source.read(world));

            throw new System.ArgumentException("A boolean mutation requires a bound set or copy.");
        }

        // A text target accepts only set with a literal, or copy from another text field.
        if (_text.TryGetValue(address, out var textTarget))
        {
            foreach (System.Text.Json.JsonProperty option in effect.EnumerateObject())
                if (option.Name is not ("op" or "path" or "value" or "value_path"))
                    throw new System.ArgumentException("A text mutation has numeric options.");

            if (operation == "set")
            {
                string value = effect.GetProperty("value").GetString()!;
                return world => textTarget.write(world, value);
            }

            if (operation == "copy" && _text.TryGetValue(Address(effect.GetProperty("value_path")), out var source))
                return world => textTarget.write(world, source.read(world));

            throw new System.ArgumentException("A text mutation requires a bound set or copy.");
        }

        // Integer targets try exact 64-bit paths first, then fall back to double-based assignment.
        if (_integers.TryGetValue(address, out var integerTarget))
        {
            // A literal that TryGetInt64 accepts is written directly, without passing through
            // double.
            if (operation == "set" && effect.GetProperty("value").TryGetInt64(out long literal))
                return world => integerTarget.write(world, literal);

            // An integral identity copy has no conversion/scale metadata and no ambiguity: preserve 64-bit source fields
            // directly rather than passing them through IEEE doubles.
            if (operation == "copy" && !effect.TryGetProperty("scale", out _) && !effect.TryGetProperty("offset", out _)
                && !effect.TryGetProperty("rounding", out _) && !effect.TryGetProperty("bits", out _)
                && !effect.TryGetProperty("signed", out _)
                && (_integers.ContainsKey(Address(effect.GetProperty("value_path")))
                    || effect.TryGetProperty("index_path", out _)))
            {
                // IntegerValue also serves indexed sources, so an indexed copy with a default also
                // stays in 64 bits.
                var source = IntegerValue(effect);
                return world => integerTarget.write(world, source(world));
            }

            // The exact add applies only when the delta and any given bounds are JSON integers.
            if (operation == "add" && effect.GetProperty("value").TryGetInt64(out long delta)
                && (!effect.TryGetProperty("minimum", out var minimumElement) || minimumElement.TryGetInt64(out _))
                && (!effect.TryGetProperty("maximum", out var maximumElement) || maximumElement.TryGetInt64(out _)))
            {
                long minimum = effect.TryGetProperty("minimum", out minimumElement) ? minimumElement.GetInt64() : long.MinValue;
                long maximum = effect.TryGetProperty("maximum", out maximumElement) ? maximumElement.GetInt64() : long.MaxValue;
                if (minimum > maximum) throw new System.ArgumentException("Invalid integer addition bounds.");
                return world =>
                {
                    // checked turns long overflow into an OverflowException; a result outside the
                    // bounds throws rather than clamping, so a field of 9 with delta 2 and maximum
                    // 10 throws and stays 9.
                    long result = checked(integerTarget.read(world) + delta);
                    if (result < minimum || result > maximum) throw new System.InvalidOperationException("Integer addition exceeds its bounds.");
                    integerTarget.write(world, result);
                };
            }

            // Other set, copy and add forms convert through doubles; a set of 2.5 on an integer
            // throws at run time unless a rounding mode makes it whole.
            if (operation is "set" or "copy" or "add")
            {
                var value = NumberValue(effect);
                var assign = BindNumberAssignment(effect);
                return world => assign(world, value(world));
            }

            throw new System.ArgumentException($"Unbound integer mutation: {operation}");
        }

        // A number target accepts set, copy and add; operand and assignment are built from the
        // same effect.
        if (_numbers.ContainsKey(address) && operation is "set" or "copy" or "add")
        {
            var value = NumberValue(effect);
            var assign = BindNumberAssignment(effect);
            return world => assign(world, value(world));
        }

        throw new System.ArgumentException($"No compatible mutation binding: {address}");
    }

    /// <summary>
    /// Builds a writer that converts a double into its target: value times scale plus offset, plus
    /// the current value for "add", then rounding, then bounds. Integer targets also need a whole
    /// result within long range and may wrap to a width. The whitelist covers the options of every
    /// operation that reaches here.
    /// </summary>
    public System.Action<TWorld, double> BindNumberAssignment(JsonElement effect)
    {
        string address = Address(effect.GetProperty("path"));
        if (_readOnly.Contains(address)) throw new System.ArgumentException($"An assignment targets a read-only field: {address}");

        string operation = effect.GetProperty("op").GetString()!;
        if (operation is not ("copy" or "set" or "add" or "wave"))
            throw new System.ArgumentException("Unbound numeric assignment.");

        foreach (var option in effect.EnumerateObject())
        {
            if (option.Name is not ("op" or "path" or "bits" or "scope" or "shape" or "value" or "scale"
                    or "phase" or "value_path" or "index_path" or "phase_path" or "default" or "minimum" or "maximum" or "quantum"
                    or "offset" or "signed" or "period" or "rounding" or "amplitude" or "amplitude_path"))
                throw new System.ArgumentException($"Unbound assignment option: {option.Name}");
        }

        double scale = effect.TryGetProperty("scale", out var scaleElement) ? scaleElement.GetDouble() : 1d;
        double offset = effect.TryGetProperty("offset", out var offsetElement) ? offsetElement.GetDouble() : 0d;
        double minimum = effect.TryGetProperty("minimum", out var minimumElement) ? minimumElement.GetDouble() : double.NegativeInfinity;
        double maximum = effect.TryGetProperty("maximum", out var maximumElement) ? maximumElement.GetDouble() : double.PositiveInfinity;
        // floor rounds toward negative infinity, trunc toward zero, and nearest puts halves away
        // from zero, so -2.5 gives -3, -2 and -3.
        int rounding = (effect.TryGetProperty("rounding", out var roundingElement) ? roundingElement.GetString() : "none") switch
        {
            "none" => 0, "floor" => 1, "trunc" => 2, "nearest" => 3,
            _ => throw new System.ArgumentException("Unknown numeric rounding mode.")
        };

        // Bounds may be infinite but not NaN or reversed; scale and offset must be finite.
        if (double.IsNaN(minimum) || double.IsNaN(maximum) || minimum > maximum || !double.IsFinite(scale) || !double.IsFinite(offset))
            throw new System.ArgumentException("Invalid numeric assignment bounds.");

        if (_integers.TryGetValue(address, out var integer))
        {
            int bits = effect.TryGetProperty("bits", out var bitsElement) ? bitsElement.GetInt32() : 0;
            // A width of 0 means no wrapping only when bits is absent; an explicit 0 or anything
            // above 32 is refused.
            if (bits < 0 || bits > 32 || bits == 0 && effect.TryGetProperty("bits", out _)) throw new System.ArgumentException("Invalid integer copy width.");
            bool signed = effect.TryGetProperty("signed", out var signedElement) && signedElement.GetBoolean();
            return (world, value) =>
            {
                // A value of 0.25 with scale 10 and offset 1 gives 3.5; nearest makes it 4, and
                // with no rounding the fraction throws.
                double adjusted = value * scale + offset;
                if (operation == "add") adjusted += integer.read(world);
                adjusted = rounding switch { 1 => System.Math.Floor(adjusted), 2 => System.Math.Truncate(adjusted), 3 => System.Math.Round(adjusted, System.MidpointRounding.AwayFromZero), _ => adjusted };
                if (!double.IsFinite(adjusted) || adjusted != System.Math.Truncate(adjusted) || adjusted < minimum || adjusted > maximum
                    || adjusted < long.MinValue || adjusted >= long.MaxValue)
                    throw new System.InvalidOperationException("Integer assignment is fractional, nonfinite or out of bounds.");

                long result = (long)adjusted;
                // Wrapping follows the bounds check: 200 with 8 bits signed masks to 200, which is
                // at least 128, and becomes -56; -1 with 8 bits unsigned becomes 255.
                if (bits != 0)
                {
                    result &= (1L << bits) - 1;
                    if (signed && result >= 1L << bits - 1) result -= 1L << bits;
                }
                integer.write(world, result);
            };
        }

        // Number targets refuse bits and signed, since those only apply to integer fields.
        if (!_numbers.TryGetValue(address, out var numberField)) throw new System.ArgumentException($"No numeric assignment binding: {address}");
        if (effect.TryGetProperty("bits", out _) || effect.TryGetProperty("signed", out _))
            throw new System.ArgumentException("Integer wrapping requires an integer field.");

        return (world, value) =>
        {
            double adjusted = value * scale + offset;
            if (operation == "add") adjusted += numberField.read(world);
            adjusted = rounding switch { 1 => System.Math.Floor(adjusted), 2 => System.Math.Truncate(adjusted), 3 => System.Math.Round(adjusted, System.MidpointRounding.AwayFromZero), _ => adjusted };
            if (!double.IsFinite(adjusted) || adjusted < minimum || adjusted > maximum)
                throw new System.InvalidOperationException("Numeric assignment is nonfinite or out of bounds.");
            numberField.write(world, adjusted);
        };
    }

    /// <summary>
    /// Compiles an effect list run with a result value. Entries with scope "facts" copy a result
    /// field into a state field; other entries compile through BindEffect and ignore the result.
    /// resultFields and booleanFields map a value_path address to a reader of the result.
    /// </summary>
    public FlowResultEffect<TWorld, TResult> BindResultEffects<TResult>(JsonElement effects,
        System.Func<string, System.Func<TResult, double>> resultFields,
        System.Func<string, System.Func<TResult, bool>>? booleanFields = null) where TResult : struct
    {
        System.ArgumentNullException.ThrowIfNull(resultFields);

        // Bind the entire authored list eagerly and dispatch a flat array, preserving its stipulated order.
        var bound = new FlowResultEffect<TWorld, TResult>[effects.GetArrayLength()];
        int index = 0;
        foreach (JsonElement effect in effects.EnumerateArray())
        {
            if (effect.TryGetProperty("scope", out var scope) && scope.GetString() == "facts")
            {
                if (effect.GetProperty("op").GetString() != "copy")
                    throw new System.ArgumentException("Unbound presentation result mutation.");

                foreach (JsonProperty option in effect.EnumerateObject())
                    if (option.Name is not ("op" or "path" or "bits" or "scope" or "scale" or "value_path" or "offset" or "signed" or "rounding"))
                        throw new System.ArgumentException("Unbound result mutation option: " + option.Name);

                string address = Address(effect.GetProperty("path"));
                // A boolean target needs booleanFields and a writable field, and takes no
                // conversion options.
                if (_booleans.TryGetValue(address, out var boolean))
                {
                    // A boolean target reads a boolean result field and is never written through the numeric path.
                    if (_readOnly.Contains(address) || booleanFields is null)
                        throw new System.ArgumentException("No writable boolean result binding: " + address);
                    foreach (JsonProperty option in effect.EnumerateObject())
                    {
                        if (option.Name is not ("op" or "path" or "scope" or "value_path"))
                            throw new System.ArgumentException("A boolean result has numeric conversion options.");
                    }
                    var readBoolean = booleanFields(Address(effect.GetProperty("value_path")));
                    System.ArgumentNullException.ThrowIfNull(readBoolean);
                    bound[index++] = new FlowResultEffect<TWorld, TResult>((world, in result) => boolean.write(world, readBoolean(result)));
                    continue;
                }

                // A numeric copy takes its scale, offset, rounding and width from the same effect
                // through BindNumberAssignment.
                var read = resultFields(Address(effect.GetProperty("value_path")));
                System.ArgumentNullException.ThrowIfNull(read);
                var write = BindNumberAssignment(effect);
                bound[index++] = new FlowResultEffect<TWorld, TResult>((world, in result) => write(world, read(result)));
                continue;
            }

            var apply = BindEffect(effect);
            bound[index++] = new FlowResultEffect<TWorld, TResult>((world, in _) => apply(world));
        }
        // Steps run in list order, so a later entry sees the writes of earlier ones.
        return new FlowResultEffect<TWorld, TResult>((world, in result) =>
        {
            foreach (FlowResultEffect<TWorld, TResult> step in bound) step(world, in result);
        });
    }

    /// <summary>Binds a result field that is an atomic record atom. Record copies replace the whole value.</summary>
    public FlowResultEffect<TWorld, TResult> BindRecordResultEffects<TResult, TValue>(JsonElement effects,
        System.Func<string, System.Func<TResult, TValue>> resultFields)
        where TResult : struct where TValue : struct, System.IEquatable<TValue>
    {
        System.ArgumentNullException.ThrowIfNull(resultFields);

        // Same shape as BindResultEffects, but "facts" entries assign a whole record value from
        // the result.
        var bound = new FlowResultEffect<TWorld, TResult>[effects.GetArrayLength()];
        int index = 0;
        foreach (JsonElement effect in effects.EnumerateArray())
        {
            if (effect.TryGetProperty("scope", out var scope) && scope.GetString() == "facts")
            {
                foreach (System.Text.Json.JsonProperty option in effect.EnumerateObject())
                    if (option.Name is not ("op" or "path" or "scope" or "value_path"))
                        throw new System.ArgumentException("A record result has scalar conversion options.");
                if (effect.GetProperty("op").GetString() != "copy" || effect.GetProperty("scope").GetString() != "facts")
                    throw new System.ArgumentException("Unbound record result mutation.");

                string address = Address(effect.GetProperty("path"));
                // The target must be writable and bound with exactly TValue; any mismatch fails at
                // bind time.
                if (!_readOnly.Contains(address) && _records.TryGetValue(address, out var iRecord)
                    && iRecord is RecordBinding<TValue> record)
                {
                    var read = resultFields(Address(effect.GetProperty("value_path")));
                    System.ArgumentNullException.ThrowIfNull(read);
                    // Assign uses the stored writer, so a record that changes reports its
                    // observers.
                    bound[index++] = new FlowResultEffect<TWorld, TResult>((world, in result) => record.Assign(world, read(result)));
                    continue;
                }
                throw new System.ArgumentException("No matching writable record result binding: " + address);
            }

            var apply = BindEffect(effect);
            bound[index++] = new FlowResultEffect<TWorld, TResult>((world, in _) => apply(world));
        }
        return new FlowResultEffect<TWorld, TResult>((world, in result) =>
        {
            foreach (FlowResultEffect<TWorld, TResult> step in bound) step(world, in result);
        });
    }

    /// <summary>
    /// Compiles a condition tree recursively. Scalar conditions observe the fields they read, so
    /// binding inside an ObserveEvent scope registers the slot on them.
    /// </summary>
    public virtual System.Predicate<TWorld> BindCondition(JsonElement condition)
    {
        // Composites are ordered guards. A scalar condition names only `{path,op,value/value_path}`.
        if (condition.TryGetProperty("all", out var all))
        {
            // A composite specifies no single path, operator or literal; any valid sibling would otherwise be ignored.
            // Treat the entire node as a bind-time authoring error rather than manufacturing an unconditional pass.
            int unboundSiblings = 0;
            // The composite key itself counts as one property, so more than one means a sibling
            // was written next to it.
            foreach (JsonProperty _ in condition.EnumerateObject()) unboundSiblings++;
            if (unboundSiblings > 1) throw new System.ArgumentException("A composite condition has unbound siblings.");
            var children = new System.Predicate<TWorld>[all.GetArrayLength()];
            int index = 0;
            // Every child is bound, and so observed, at bind time, even though the run may stop
            // early.
            foreach (JsonElement child in all.EnumerateArray()) children[index++] = BindCondition(child);
            return world =>
            {
                // An empty "all" list passes; an empty "any" list below fails.
                foreach (var child in children) if (!child(world)) return false;
                return true;
            };
        }
        if (condition.TryGetProperty("any", out var any))
        {
            int unboundSiblings = 0;
            foreach (JsonProperty _ in condition.EnumerateObject()) unboundSiblings++;
            if (unboundSiblings > 1) throw new System.ArgumentException("A composite condition has unbound siblings.");
            var children = new System.Predicate<TWorld>[any.GetArrayLength()];
            int index = 0;
            foreach (JsonElement child in any.EnumerateArray()) children[index++] = BindCondition(child);
            return world =>
            {
                foreach (var child in children) if (child(world)) return true;
                return false;
            };
        }
        if (condition.TryGetProperty("not", out var negated))
        {
            int unboundSiblings = 0;
            foreach (JsonProperty _ in condition.EnumerateObject()) unboundSiblings++;
            if (unboundSiblings > 1) throw new System.ArgumentException("A composite condition has unbound siblings.");
            var child = BindCondition(negated);
            return world => !child(world);
        }
        // An empty condition always passes.
        var options = condition.EnumerateObject();
        // An empty object binds to a condition that always passes.
        if (!options.MoveNext()) return _ => true;
        foreach (var option in condition.EnumerateObject())
        {
            // index_path and default are not accepted here, so operands are plain paths or
            // literals.
            if (option.Name is not ("path" or "op" or "value" or "value_path"))
                throw new System.ArgumentException("Unbound condition property: " + option.Name);
        }

        string address = Address(condition.GetProperty("path"));
        // A missing op means "eq".
        string operation = condition.TryGetProperty("op", out var op) ? op.GetString()! : "eq";

        // The address is observed before its kind is checked; an unknown address, as "exists" may
        // name, is ignored by ObserveField.
        ObserveField(address);
        if (operation == "exists")
        {
            // Presence is settled at bind time: {"op":"exists","value":false} on an unregistered
            // address always passes.
            bool present = _addresses.Contains(address);
            bool expected = !condition.TryGetProperty("value", out var presence) || presence.GetBoolean();
            return _ => present == expected;
        }

        // "contains" on a non-sequence skips this branch and is tried by the later branches.
        if (operation == "contains" && _sequences.TryGetValue(address, out var sequence))
        {
            var needle = IntegerValue(condition, observe: true);
            return world =>
            {
                long entry = needle(world);
                for (int index = 0, count = sequence.count(world); index < count; index++)
                    if (sequence.read(world, index) == entry) return true;
                return false;
            };
        }

        if (operation == "size_gte" && _sequences.TryGetValue(address, out var size))
        {
            var expected = IntegerValue(condition, observe: true);
            return world => size.count(world) >= expected(world);
        }

        // value_path must name a sequence, which is observed and scanned; otherwise value must be
        // a list of integer literals, and an empty list never matches.
        if (operation == "in" && _integers.TryGetValue(address, out var member))
        {
            if (condition.TryGetProperty("value_path", out var path))
            {
                string source = Address(path);
                var collection = _sequences[source];
                ObserveField(source);
                return world =>
                {
                    long entry = member.read(world);
                    for (int index = 0, count = collection.count(world); index < count; index++)
                        if (collection.read(world, index) == entry) return true;
                    return false;
                };
            }

            JsonElement entries = condition.GetProperty("value");
            var values = new long[entries.GetArrayLength()];
            int index = 0;
            foreach (JsonElement entry in entries.EnumerateArray()) values[index++] = entry.GetInt64();
            return world =>
            {
                long entry = member.read(world);
                foreach (long expected in values) if (entry == expected) return true;
                return false;
            };
        }

        // A boolean compares against a literal or another boolean field; "ne" is the inverse of
        // "eq".
        if (operation is "eq" or "ne" && _booleans.TryGetValue(address, out var boolean))
        {
            var actual = boolean.read;
            System.Func<TWorld, bool> expected;
            if (condition.TryGetProperty("value_path", out var path))
            {
                string source = Address(path);
                expected = _booleans[source].read;
                ObserveField(source);
            }
            else
            {
                bool value = condition.GetProperty("value").GetBoolean();
                expected = _ => value;
            }

            return world => (actual(world) == expected(world)) == (operation == "eq");
        }

        // Text compares ordinally, so letter case matters.
        if (operation is "eq" or "ne" && _text.TryGetValue(address, out var textValue))
        {
            var actual = textValue.read;
            System.Func<TWorld, string> expected;
            if (condition.TryGetProperty("value_path", out var path))
            {
                string source = Address(path);
                expected = _text[source].read;
                ObserveField(source);
            }
            else
            {
                string value = condition.GetProperty("value").GetString()!;
                expected = _ => value;
            }
            return world => string.Equals(actual(world), expected(world), System.StringComparison.Ordinal) == (operation == "eq");
        }

        // With flags 0b0101 and mask 0b0011, "mask" passes because bit 0 is set, and
        // "mask_missing" passes because bit 1 is clear.
        if (operation is "mask" or "mask_missing" && _integers.TryGetValue(address, out var flags))
        {
            var mask = IntegerValue(condition, observe: true);
            if (operation == "mask") return world => (flags.read(world) & mask(world)) != 0;
            return world => (~flags.read(world) & mask(world)) != 0;
        }

        // A record compares with a literal parsed at bind time or with another record of the same
        // value type.
        if (operation is "eq" or "ne" && _records.TryGetValue(address, out var record))
        {
            var left = record;
            System.Predicate<TWorld> equal;
            if (condition.TryGetProperty("value_path", out var path))
            {
                string source = Address(path);
                ObserveField(source);
                if (!_records.TryGetValue(source, out var right))
                    throw new System.ArgumentException("A record comparison needs another concrete record: " + source);
                equal = left.Equal(right);
            }
            else
            {
                equal = left.Equal(condition.GetProperty("value"));
            }
            return operation == "eq" ? equal : world => !equal(world);
        }

        // Integer fields compare exactly when the operand is an integer literal or an integer
        // field; a literal such as 2.5 or a number field falls through to the double comparison
        // below.
        if (_integers.TryGetValue(address, out var exactInteger))
        {
            bool exactValue = !condition.TryGetProperty("value_path", out var exactPath)
                && condition.GetProperty("value").TryGetInt64(out _)
                || condition.TryGetProperty("value_path", out exactPath) && _integers.ContainsKey(Address(exactPath));
            if (exactValue)
            {
                var actual = exactInteger.read;
                var expected = IntegerValue(condition, observe: true);
                return operation switch
                {
                    "eq" => world => actual(world) == expected(world),
                    "ne" => world => actual(world) != expected(world),
                    "lt" => world => actual(world) < expected(world),
                    "lte" => world => actual(world) <= expected(world),
                    "gt" => world => actual(world) > expected(world),
                    "gte" => world => actual(world) >= expected(world),
                    _ => throw new System.ArgumentException("Unbound integer predicate: " + operation)
                };
            }
        }

        // Number fields are read directly and integer fields are widened; an unknown operator is
        // refused at bind time.
        System.Func<TWorld, double> numeric;
        if (_numbers.TryGetValue(address, out var number)) numeric = number.read;
        else if (_integers.TryGetValue(address, out var integer)) numeric = world => integer.read(world);
        else throw new System.ArgumentException("No numeric predicate binding: " + address);

        var operand = NumberValue(condition, observe: true);
        return operation switch
        {
            "eq" => world => numeric(world) == operand(world),
            "ne" => world => numeric(world) != operand(world),
            "lt" => world => numeric(world) < operand(world),
            "lte" => world => numeric(world) <= operand(world),
            "gt" => world => numeric(world) > operand(world),
            "gte" => world => numeric(world) >= operand(world),
            _ => throw new System.ArgumentException("Unbound predicate: " + operation)
        };
    }
}
