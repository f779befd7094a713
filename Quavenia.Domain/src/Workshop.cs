using System;
using System.Collections.Generic;

namespace Quavenia.Domain
{
    /// <summary>Фиксированные идентификаторы счетов золота.</summary>
    public static class GoldAccountIds
    {
        /// <summary>Счёт-источник.</summary>
        public static readonly Guid Source = Guid.Parse("00000000-0000-0000-0000-00000000f001");

        /// <summary>Счёт-сток.</summary>
        public static readonly Guid Sink = Guid.Parse("00000000-0000-0000-0000-00000000f002");
    }

    /// <summary>Результат операции над счётом: успех с балансом либо отказ с кодом.</summary>
    public sealed record GoldResult(Guid OperationId, bool Accepted, string? RejectionCode, long Balance, bool IsReplay = false);

    /// <summary>Задание крафта: предмет, редкость, станция и время готовности.</summary>
    public sealed record CraftJob(
        Guid CraftId,
        string ItemId,
        string Rarity,
        Guid StationId,
        DateTimeOffset StartedAt,
        DateTimeOffset ReadyAt,
        bool Ready,
        bool Collected);

    /// <summary>Результат разборки: возвращённые ресурсы или отказ с кодом.</summary>
    public sealed record DismantleResult(Guid OperationId, bool Accepted, string? RejectionCode, bool IsReplay, System.Collections.Generic.IReadOnlyDictionary<string, int>? Returns);

    /// <summary>Результат прикрепления: успех или отказ с кодом.</summary>
    public sealed record AttachmentResult(Guid OperationId, bool Accepted, string? RejectionCode, bool IsReplay);

    /// <summary>Опыт и уровень в профессии.</summary>
    public sealed record ProfessionStanding(string Profession, long Experience, int Level);
}
