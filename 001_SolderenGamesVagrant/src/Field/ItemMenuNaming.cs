/*
 * Bundles naming menu text, grid, commands and selection indexes into one record.
 */
namespace Solderen.Games.Vagrant.Field;

public sealed record ItemMenuNaming(string Value, int Caret, string[] Grid, string[] Commands, int Column, int Row, int Command, string Question, string[] Answers, int Answer);
