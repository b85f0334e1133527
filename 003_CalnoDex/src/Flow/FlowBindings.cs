/*
 * Defines the contracts a flow runs against: a control surface for ticks, slots and signals, a
 * presentation sink addressed by receipts, and binders that turn JSON elements into delegates over
 * the world. Because the delegates take only the world, their callers need no JSON.
 */
using Godot;
using System;
using System.Runtime.Versioning;
using System.Text.Json;

namespace CalnoDex.Flow
{
    public interface IFlowControl
    {
        long Tick { get; }

        void Invalidate(int slot);

        void Changed(int slot);

        int Signal(int signal);
    }

    public interface IFlowPresentation<TPresentation> where TPresentation : struct
    {
        void Present(in PresentationReceipt receipt, in TPresentation command);

        void Cancel(in PresentationReceipt receipt);
    }

    /// <summary>
    /// The result arrives by readonly reference, and the constraint keeps it a value type.
    /// </summary>
    public delegate void FlowResultEffect<TWorld, TResult>(TWorld world, in TResult result) where TWorld : class where TResult : struct;

    public interface IFlowControl<TWorld> : IFlowControl where TWorld : class
    {
        bool Complete(in PresentationReceipt receipt);

        /// <summary>
        /// Takes a typed result and the delegate that applies it to the world.
        /// </summary>
        bool Complete<TResult>(in PresentationReceipt receipt, in TResult result, FlowResultEffect<TWorld, TResult> apply)
            where TResult : struct;
    }

    public interface IFlowBindings<TWorld, TPresentation>
        where TWorld : class
        where TPresentation : struct
    {
        /// <summary>
        /// A JsonElement stays readable only while its JsonDocument is undisposed, so a returned
        /// delegate that captures the element depends on that document staying alive.
        /// </summary>
        Action<TWorld> BindEffect(JsonElement effect);

        Predicate<TWorld> BindCondition(JsonElement condition);
    }

    public interface IFlowPresentationBindings<TWorld, TPresentation> : IFlowBindings<TWorld, TPresentation>
        where TWorld : class
        where TPresentation : struct
    {
        Func<TWorld, TPresentation> BindPresentation(JsonElement command);
    }

    public interface IFlowCompletionBindings<TWorld, TPresentation> : IFlowPresentationBindings<TWorld, TPresentation>
        where TWorld : class
        where TPresentation : struct
    {
        /// <summary>
        /// This overload adds a completion-effects element, and an implementer of this interface
        /// must supply both BindPresentation overloads.
        /// </summary>
        Func<TWorld, TPresentation> BindPresentation(JsonElement command, JsonElement completionEffects);
    }

    public interface IFlowDelayBindings<TWorld> where TWorld : class
    {
        Func<TWorld, long> BindDelay(JsonElement command);
    }

    public enum ThresholdComparison : byte { Less, LessOrEqual, Greater, GreaterOrEqual }

    public interface IFlowDependencyBindings
    {
        void ObserveEvent(int slot);

        void EndObservation();
    }
}
