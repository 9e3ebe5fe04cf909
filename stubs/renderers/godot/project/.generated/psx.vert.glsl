// Placeholder for the generated shader; the Godot stand-in does not compile it.
