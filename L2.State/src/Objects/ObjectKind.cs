/*
 * Tells player objects from NPC objects: Player is zero and Npc is one.
 */
namespace L2.State.Objects;

public enum ObjectKind { Player, Npc }
