/*
 * Declares one awaitable preparation step; callers receive a Task and must await it to know that
 * preparation has finished.
 */
using System.Collections.Frozen;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Security;
using System.Security.Cryptography;
using System.Text.Json;
using Godot;
using CalnoDex.World;
using static Godot.RenderingServer;

namespace CalnoDex
{
    public interface IScenePresentation
    {
        System.Threading.Tasks.Task PrepareForPresentation();
    }
}
