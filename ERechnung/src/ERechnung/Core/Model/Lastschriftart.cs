namespace ERechnung.Core.Model;

/// <summary>Basis- bzw. Firmenlastschrift.</summary>
public enum Lastschriftart { Basis, Firmen }
