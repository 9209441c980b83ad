namespace MivoNia.App.ViewModels.Archive;

/// <summary>Режим выгрузки архива в CSV: для заказчика, величины с графиков (статистика за шаг) или записи «как есть».</summary>
public enum ExportMode
{
    Customer,
    Statistics,
    Raw,
}
