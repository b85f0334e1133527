/*
 * Declares the byte-backed enums for flow operations, delay clocks and flow status, each numbered
 * from zero in declaration order.
 */
using System.Runtime.CompilerServices;
using System.Text.Json;
using CalnoDex;

namespace CalnoDex.Flow
{
    public enum FlowOperation : byte { Effect, Branch, Jump, Delay, Signal, Present, PresentBatch, End, Meter, Yield, Call, Return }

    public enum FlowDelayClock : byte { Owner, Independent }

    public enum FlowStatus : byte { Idle, Running, Delayed, AwaitingSignal, AwaitingPresentation, Complete, Cancelled, Faulted, BudgetExceeded }
}
