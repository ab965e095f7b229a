# Placeholder for a procedural plant builder, whose art is not in the tree: it knows no kinds.
extends RefCounted

const KINDS := {}

func _init(_swatches) -> void:
	pass

func build(_name: String) -> Node3D:
	return Node3D.new()
