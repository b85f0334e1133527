using Godot;
using Dictionary = Godot.Collections.Dictionary;

namespace Solderen.Games.Vagrant.Scenes.Field;

public sealed partial class FieldMenu
{
    /// <summary>An ability slot's name, as 001's field menu names it: 0 is an empty slot ("-"), an unknown id reads "action N".</summary>
    string nr(int id) => id == 0 ? "-" : _view.Content.Data("abilities").GetValueOrDefault(id.ToString(), new Dictionary())
        .AsGodotDictionary().GetValueOrDefault("name", $"action {id}").AsString();
}
