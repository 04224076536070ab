namespace AltaRo;

/// <summary>外部からの登録依頼の状態。</summary>
public enum ProjectIntakeStatus { Pending, Imported, Rejected }
