/*
 * Three placement choices, before, after or inside, with no behaviour attached.
 */
namespace RoterFaden.Gliederung;

public enum Ablegen { Davor, Danach, Hinein }
