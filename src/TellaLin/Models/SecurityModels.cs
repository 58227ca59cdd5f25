using System;
using System.Collections.Generic;

namespace TellaLin.Models;

/// <summary>
/// Snapshot of one process. Strings default to empty, not null, except Publisher, FileHash and
/// CommandLine, which stay null until set. IsWhitelisted and IsBlacklisted are independent flags,
/// and nothing here stops both being true.
/// </summary>
public class ProcessInfo
{
    /// <summary>
    /// 프로세스 ID
    /// </summary>
    public int ProcessId { get; set; }

    /// <summary>
    /// 프로세스 이름
    /// </summary>
    public string ProcessName { get; set; } = string.Empty;

    /// <summary>
    /// 프로세스 이미지 경로
    /// </summary>
    public string ImagePath { get; set; } = string.Empty;

    /// <summary>
    /// 로드된 모듈 목록
    /// </summary>
    public List<string> LoadedModules { get; set; } = new();

    /// <summary>
    /// 서명 여부
    /// </summary>
    public bool IsSigned { get; set; }

    /// <summary>
    /// 신뢰할 수 있는 프로세스 여부
    /// </summary>
    public bool IsWhitelisted { get; set; }

    /// <summary>
    /// 차단된 프로세스 여부
    /// </summary>
    public bool IsBlacklisted { get; set; }

    /// <summary>
    /// 프로세스 발행자/회사
    /// </summary>
    public string? Publisher { get; set; }

    /// <summary>
    /// 파일 해시값
    /// </summary>
    public string? FileHash { get; set; }

    /// <summary>
    /// 프로세스 시작 시간
    /// </summary>
    public DateTime StartTime { get; set; }

    /// <summary>
    /// 부모 프로세스 ID
    /// </summary>
    public int ParentProcessId { get; set; }

    /// <summary>
    /// 명령줄 인수
    /// </summary>
    public string? CommandLine { get; set; }
}
