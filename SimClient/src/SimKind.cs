/*
 * Lists the simulator kinds; None is first, so default(SimKind) equals None.
 */
namespace SimClient;

public enum SimKind { None, Msfs, XPlane, Demo }
