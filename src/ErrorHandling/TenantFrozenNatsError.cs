using System.Text.Json;
using Elladex.Nats.Models;

namespace Elladex.Messaging.Services.ErrorHandling;

/// <summary>
/// Формат NatsError для write-запроса, пришедшего в окно заморозки данных компании.
/// Тело `data` строится через `Utf8JsonWriter`: всегда содержит `company_id`,
/// а при наличии саги — ещё и `saga_id`.
/// </summary>
public static class TenantFrozenNatsError
{
    /// <summary>
    /// `BaseError` для ответа на write-запрос во время заморозки.
    /// `data = { company_id = "<guid>", saga_id = "<correlation>" }`, где `saga_id`
    /// добавляется только при переданной саге (для сопоставления ответа с логами).
    /// </summary>
    public static BaseError Create(Guid companyId, SagaModel? saga)
    {
        return new BaseError(
            "Идёт перенос данных компании, изменения временно недоступны",
            "tenant_frozen",
            CreateData(companyId, saga)
        );
    }

    private static JsonElement CreateData(Guid companyId, SagaModel? saga)
    {
        using var buffered = new MemoryStream();
        // The inner using disposes the writer, which flushes its buffered bytes into the stream
        // before ToArray reads it. Without that, the array could be empty or cut short.
        using (var writer = new Utf8JsonWriter(buffered))
        {
            writer.WriteStartObject();
            // Utf8JsonWriter writes the Guid as a string in its "D" form.
            writer.WriteString("company_id", companyId);

            // With no saga, the saga_id key is left out entirely, not written as null.
            if (saga is not null) writer.WriteString("saga_id", saga.SagaId);

            writer.WriteEndObject();
        }

        // Клонируем root, чтобы элемент стал независимым от освобождаемого документа.
        using var doc = JsonDocument.Parse(buffered.ToArray());
        return doc.RootElement.Clone();
    }
}
