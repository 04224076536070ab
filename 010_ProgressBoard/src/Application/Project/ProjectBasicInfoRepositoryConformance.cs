using ProgressBoard.Core.Identity;
using ProgressBoard.Domain.Common;
using ProgressBoard.Domain.Project;

namespace ProgressBoard.Application.Project;

/// <summary>
/// <para>ProjectBasicInfo 仓储验收结果。</para>
/// <para>Ready 表示仓储验收场景已经完成并保持一致；Failed、Unavailable 和 Cancelled 分别表示契约失败、载体不可用和调用方取消。</para>
/// <para>修改考虑：本契约只证明仓储事实；若未来合同新增结果类型，必须同步要求所有适配器覆盖非成功分支。</para>
/// </summary>
public abstract record ProjectBasicInfoRepositoryConformanceResult
{
    /// <summary>
    /// Only derived result records can call this constructor, so every outcome is one of the sealed
    /// cases shown here: Ready, Failed, Unavailable or Cancelled. Callers that switch over these
    /// cases need a branch for each non-success outcome. Adding another derived record adds a case
    /// those switches will not cover until each of them is updated. The base record declares no
    /// members, so derived records share only record equality and the type relationship. Any data a
    /// case carries, such as ScenarioCount or Code, stays on that derived record.
    /// </summary>
    protected ProjectBasicInfoRepositoryConformanceResult()
    {
    }
}

/// <summary>
/// <para>ProjectBasicInfo 仓储验收场景通过后的结果。</para>
/// <para>ScenarioCount 是已通过的验收场景数量。</para>
/// <para>修改考虑：新增场景必须区分成功创建、重复提交、冲突和释放后的保存；不能只把正常创建当成完整验收。</para>
/// </summary>
public sealed record ProjectBasicInfoRepositoryConformanceReady(int ScenarioCount) : ProjectBasicInfoRepositoryConformanceResult;

/// <summary>
/// <para>仓储契约业务断言失败的结果。</para>
/// <para>Code 是固定验收代码。</para>
/// <para>修改考虑：失败代码不能携带租户、标识、名称、路径或连接细节；新增断言必须选择固定代码而不是拼接输入值。</para>
/// </summary>
public sealed record ProjectBasicInfoRepositoryConformanceFailed(string Code) : ProjectBasicInfoRepositoryConformanceResult;

/// <summary>
/// <para>仓储因授权或运行环境无法打开而不可用的结果。</para>
/// <para>Code 是固定的不可用代码。</para>
/// <para>修改考虑：只有无法打开已授权仓储状态才映射为 Unavailable；已打开状态的约束失败、并发失败或应用失败不属于此结果。</para>
/// </summary>
public sealed record ProjectBasicInfoRepositoryConformanceUnavailable(string Code) : ProjectBasicInfoRepositoryConformanceResult;

/// <summary>
/// <para>仓储验收被调用方取消的结果。</para>
/// <para>Code 是固定的取消代码，只表示本轮仓储验收取消。</para>
/// <para>修改考虑：取消是操作结果，不是环境故障；调用方若继续验收必须提供新的取消令牌而不是复用已取消上下文。</para>
/// </summary>
public sealed record ProjectBasicInfoRepositoryConformanceCancelled(string Code) : ProjectBasicInfoRepositoryConformanceResult;
