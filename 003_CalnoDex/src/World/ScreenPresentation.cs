/*
 * Declares the screen distortion completion callback, which receives only the receipt.
 */
using Godot;
using CalnoDex.Flow;

namespace CalnoDex.World
{
    public delegate void ScreenDistortionCompletion(in PresentationReceipt receipt);
}
