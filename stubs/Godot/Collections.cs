// Stand-in for the Godot 4.7 engine API: the engine's arrays.
using System.Collections.Generic;

namespace Godot.Collections;

/// <summary>Array of Variants.</summary>
public class Array : List<Variant> { }

/// <summary>Typed array.</summary>
public class Array<T> : List<T> { }
