using System;
using System.Data;

namespace GallaTor.Data;

/// <summary>
/// Dapper ORM를 쓸때 트랜잭션 처리를 쉽게 하도록 도와주는 helper interface
/// 아래 두가지 목적을 달성해야한다
/// 1. 한개 서비스에서 여러 worker를 엮을때 동일 트랜젹션에 참여하도록 구현한다.
/// 2. 재귀호출 방식으로 자신(워커)을 불러 쓸 수 있다.
/// 
/// 트랜잭션은 단일 워커에서만 사용하도록 한다.
/// 즉, 워커 여러개 혹은 다른 워커는 커밋로직에 관여할 수 없다.
/// </summary>
public interface IDapperDbTransaction
{
    #region 속성 - Transaction, IsTransactionRunning, HasExternalTransactionRunning
    IDbTransaction? Transaction { get; }
    bool IsTransactionRunning { get; }
    bool HasExternalTransactionRunning { get; }
    #endregion

    #region 메서드 - IsValidTransGuid
    bool IsValidTransGuid(Guid uid);
    #endregion

    #region 메서드 - JoinExternalTransaction, DetachExternalTransaction
    /// <summary>
    /// Takes another worker so that this one takes part in that worker's transaction instead of
    /// beginning its own.
    /// </summary>
    void JoinExternalTransaction(DapperDBWorker dbWorker);
    void DetachExternalTransaction();
    #endregion

    #region 메서드 - BeginTransaction, CommitTransaction, RollbackTransaction
    /// <summary>
    /// Commit and rollback take the Guid returned here. The summary above means only the worker
    /// that began a transaction holds that Guid and commits it.
    /// </summary>
    Guid BeginTransaction();
    Guid BeginTransaction(IsolationLevel eLevelIsolation);

    void CommitTransaction(Guid uid);
    void RollbackTransaction(Guid uid);
    #endregion
}
