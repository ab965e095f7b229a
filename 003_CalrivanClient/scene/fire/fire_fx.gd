# Placeholder for the fire effect script, whose art is not in the tree: the cone is left as it is.
extends RefCounted

static func variant_for(_model: String) -> int:
	return 0

static func kindle(_cone: MeshInstance3D, _variant: int) -> void:
	pass
