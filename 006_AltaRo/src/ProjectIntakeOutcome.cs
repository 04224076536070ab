namespace AltaRo;

/// <summary>登録依頼を作る・取り込む・断るときの結果。</summary>
public enum ProjectIntakeOutcome { Created, AlreadyExists, Imported, Rejected, Conflict, NotFound }
