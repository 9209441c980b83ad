/*
 * Turns short quantity keys into tile captions and unit labels. Caption, BaseUnit and Unit first
 * check a fixed set of keys, then try StateTexts.TryParseQuantity for other known quantities. Unit
 * builds on BaseUnit and SupportsThousands. When thousands is set and the key allows it, the base
 * unit is replaced by the one a thousand times larger, so "p" gives МВт instead of кВт. Units with
 * no larger form stay as they are.
 */
using MivoNia.Core.Codes;

namespace MivoNia.Presentation.Tiles;

public static class TileQuantities
{
    /// <summary>
    /// The fixed keys are matched before parsing, so a key like "u" never reaches TryParseQuantity.
    /// The direct flag changes only the "p" caption. A key that neither matches nor parses is
    /// returned unchanged as its own caption.
    /// </summary>
    public static string Caption(string key, bool direct = false) => key switch
    {
        "p" => direct ? "P Мощность" : "P Активная мощность",
        "q" => "Q Реактивная мощность",
        "s" => "S Полная мощность",
        "pf" => "cos φ",
        "f" => "f Частота",
        "u" => "U Напряжение (среднее)",
        "i" => "I Ток (средний)",
        "uDc" => "U Напряжение",
        "iDc" => "I Ток",
        "param" => "Параметр ПЛК",
        _ when StateTexts.TryParseQuantity(key, out var quantity) =>
            quantity switch
            {
                Quantity.Ua or Quantity.Ub or Quantity.Uc =>
                    StateTexts.ToCaption(quantity) + " Фазное напряжение",
                Quantity.Uab or Quantity.Ubc or Quantity.Uca =>
                    StateTexts.ToCaption(quantity) + " Линейное напряжение",
                Quantity.Ia or Quantity.Ib or Quantity.Ic =>
                    StateTexts.ToCaption(quantity) + " Ток",
                _ => StateTexts.ToCaption(quantity)
            },
        _ => key
    };

    /// <summary>
    /// Any key other than "q" or "s", including an unknown one, gets the active power caption.
    /// </summary>
    public static string PowerCaption(string key, bool direct = false) => key switch
    {
        "q" => "Q Реактивная мощность",
        "s" => "S Полная мощность",
        _ => direct ? "P Мощность" : "P Активная мощность"
    };

    /// <summary>
    /// The unit follows the name after a comma, so "q" with thousands gives "Реактивная Q, Мвар".
    /// Unknown keys fall back to the "p" name and the "p" unit.
    /// </summary>
    public static string PowerShortCaption(
        string key, bool thousands = false, bool direct = false) => key switch
    {
        "q" => "Реактивная Q, " + Unit("q", thousands),
        "s" => "Полная S, " + Unit("s", thousands),
        _ => (direct ? "P, " : "Активная P, ") + Unit("p", thousands)
    };

    /// <summary>
    /// Допускает ли величина переключение единицы. Мощности, напряжения и токи — да;
    /// частота и cos φ безразмерны, параметр ПЛК показывается «как есть».
    /// </summary>
    public static bool SupportsThousands(string? key) =>
        key is not null && key is not ("f" or "pf" or "param");

    /// <summary>Базовая единица величины на плитке.</summary>
    public static string BaseUnit(string key) => key switch
    {
        "p" => "кВт",
        "q" => "квар",
        "s" => "кВА",
        "u" => "В",
        "i" => "А",
        "pf" or "param" => string.Empty,
        _ => StateTexts.TryParseQuantity(key, out var quantity)
            ? StateTexts.ToUnit(quantity) : string.Empty
    };

    /// <summary>Подпись единицы: в тысячах — единица с кратной приставкой.</summary>
    public static string Unit(string key, bool thousands) =>
        thousands && SupportsThousands(key)
            ? BaseUnit(key) switch
            {
                "кВт" => "МВт",
                "квар" => "Мвар",
                "кВА" => "МВА",
                "В" => "кВ",
                "А" => "кА",
                var unit => unit
            }
            : BaseUnit(key);
}
