namespace DcsWebDatalink;

/// <summary>파이프라인 한 단계의 상태.</summary>
public sealed record HealthStage(string Name, HealthStatus Status, string Detail);

/// <summary>
/// 진단에 필요한 사실들을 모은 스냅샷. 사실 수집(파일 읽기·프로세스 조회)은 호출 측이 하고,
/// 이 함수는 사실 → 보고서 <b>순수 함수</b>라 단위 테스트로 검증 가능하다.
/// </summary>
public sealed record HealthInputs(
    bool Configured,                    // DCS 설치 경로가 설정·유효한가
    DeployStatus Deploy,                // 훅 설치 상태(install): Missing/Outdated/UpToDate
    bool DcsRunning,                    // DCS 게임 프로세스(DCS.exe/DCS_ID.exe) 가동 중
    bool HookConnected,                 // 훅 TCP 수신 포트 리스너 확인
    string OwnshipName,                 // 최근 텔레메트리의 ownShip 이름(없으면 빈 문자열)
    OverlayLogFacts OverlayLog,         // 오버레이 로그 시각 + 자기신고 상태(없으면 Unknown)
    string AppVersion,                  // 실제 배포된 앱 버전
    DateTime? DcsStartUtc,              // DCS 게임 프로세스 시작 시각(UTC, 없으면 null)
    DeployIssue HookDeployIssue         // 훅 배포 원인 분류(없으면 None) — 별도 설치본 차이 진단
)
{
    /// <summary>
    /// Set only through an object initializer, not the positional arguments; if unset it stays
    /// null. It still counts in record equality but is left out of deconstruction.
    /// </summary>
    public int? DcsPid { get; init; }                   // 게임의 실제 OS 프로세스 ID (가동/연결/텔레메트리 3단 중 ②)
    /// <summary>
    /// Starts as empty rather than null, so an omitted value never needs a null check before the
    /// empty test.
    /// </summary>
    public string OverlayDeployDiag { get; init; } = ""; // 오버레이 DCS-배포 정합성 진단 문구(저장소 getOverlayDeployDiag). "" 면 무보고
}

/// <summary>진단 결과 보고서(단계별 상태 + 요약).</summary>
public sealed record HealthReport(IReadOnlyList<HealthStage> Stages, string Verdict, string ReportText);
