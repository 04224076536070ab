using AltaRo;

namespace ProgressBoard.Core.Identity;

/// <summary>
/// テナント・プロジェクト・リソースの 3 要素キー。
/// </summary>
public readonly record struct ResourceKey(TenantId Tenant, ResourceId Project, ResourceId Resource)
{
	/// <summary>3 要素すべてが空でないときだけ true。</summary>
	public bool IsComplete => !Tenant.IsNone && !Project.IsNone && !Resource.IsNone;
}
