/*
 * Turns the StepState, ControlMode, PhaseOrder and Quantity codes into display text, and gives
 * each Quantity a stable key, a caption and a unit. It also sorts quantities into groups:
 * summable, direct current and THD. ToKey and TryParseQuantity form a round trip: parsing calls
 * ToKey on every enum member and compares the results, so a key parses only if ToKey produces it
 * exactly. The text switches fall back to the enum member name for values they do not list, while
 * ToKey throws instead.
 */
using System;

namespace MivoNia.Core.Codes
{
    /// <summary>
    /// Текстовые воплощения кодов <see cref="StepState"/>, режима управления, порядка фаз и
    /// обозначения измеряемых величин: «Нет данных», «Отключена», «Включена», «Скрыта»,
    /// «Авария», «Перегрев»; «местное управление», «дистанционное управление»; «прямое (ABC)»,
    /// «обратное (CBA)».
    /// </summary>
    public static class StateTexts
    {
        /// <summary>Модуль доступен: отключён или включён.</summary>
        public static bool IsAvailable(this StepState state)
        {
            // Only Off and On count as available. NoData, Hidden, Alarm, Overheat, Locked,
            // Disconnected and the remaining states do not.
            return state is StepState.Off or StepState.On;
        }

        /// <summary>Текст состояния модуля.</summary>
        public static string ToText(this StepState state)
        {
            // A value without an arm here shows its enum identifier through ToString rather than
            // throwing.
            return state switch
            {
                StepState.NoData => "Нет данных",
                StepState.Off => "Отключена",
                StepState.On => "Включена",
                StepState.Hidden => "Скрыта",
                StepState.Alarm => "Авария",
                StepState.Overheat => "Перегрев",
                StepState.Locked => "Заблокирована",
                StepState.Disconnected => "Отсоединена",
                StepState.Undefined => "Не определена",
                StepState.UnknownCode => "Авария (неизвестный код)",
                _ => state.ToString()
            };
        }

        /// <summary>Текст режима управления.</summary>
        public static string ToText(this ControlMode mode)
        {
            // An unlisted mode falls back to its identifier, the same way StepState does.
            return mode switch
            {
                ControlMode.NoData => "нет данных",
                ControlMode.Local => "местное управление",
                ControlMode.Remote => "дистанционное управление",
                ControlMode.RemoteAuto => "дистанционное, АВТО",
                ControlMode.UnknownCode => "режим не определён",
                _ => mode.ToString()
            };
        }

        /// <summary>Управление идёт извне (дистанционное или дистанц./авто).</summary>
        public static bool IsRemote(this ControlMode mode)
        {
            // Both remote variants count as external control. Local, NoData and UnknownCode do
            // not.
            return mode is ControlMode.Remote or ControlMode.RemoteAuto;
        }

        /// <summary>Текст порядка фаз.</summary>
        public static string ToText(this PhaseOrder order)
        {
            // Disconnected and None both read as "Н/Д". None adds the "(WB)" suffix so the two
            // stay distinguishable on screen.
            return order switch
            {
                PhaseOrder.NoData => "Нет данных",
                PhaseOrder.Error => "Не определена",
                PhaseOrder.Abc => "прямое (ABC)",
                PhaseOrder.Cba => "обратное (CBA)",
                PhaseOrder.Disconnected => "Н/Д",
                PhaseOrder.None => "Н/Д (WB)",
                PhaseOrder.UnknownCode => "Ошибка",
                _ => order.ToString()
            };
        }

        /// <summary>
        /// Короткий неизменный ключ величины, не зависящий от текущей культуры.
        /// </summary>
        public static string ToKey(this Quantity quantity)
        {
            // The keys are fixed strings that do not depend on culture. Unlike the other switches,
            // an unlisted member throws ArgumentOutOfRangeException instead of falling back.
            return quantity switch
            {
                Quantity.Ua => "uA",
                Quantity.Ub => "uB",
                Quantity.Uc => "uC",
                Quantity.Uab => "uAB",
                Quantity.Ubc => "uBC",
                Quantity.Uca => "uCA",
                Quantity.Ia => "iA",
                Quantity.Ib => "iB",
                Quantity.Ic => "iC",
                Quantity.P => "p",
                Quantity.Q => "q",
                Quantity.S => "s",
                Quantity.F => "f",
                Quantity.PF => "pf",
                Quantity.Udc => "uDc",
                Quantity.Idc => "iDc",
                Quantity.ThdUa => "thdUA",
                Quantity.ThdUb => "thdUB",
                Quantity.ThdUc => "thdUC",
                Quantity.ThdIa => "thdIA",
                Quantity.ThdIb => "thdIB",
                Quantity.ThdIc => "thdIC",
                _ => throw new ArgumentOutOfRangeException(nameof(quantity))
            };
        }

        /// <summary>Величина по ключу.</summary>
        public static bool TryParseQuantity(string key, out Quantity quantity)
        {
            // The method makes a linear, case-sensitive ordinal scan over every Quantity member.
            // For example, "uA" yields Ua, while "UA" or "ua" match nothing. ToKey throws on a
            // member without an arm, so every Quantity member needs a key or this loop throws
            // instead of returning false.
            foreach (Quantity value in Enum.GetValues<Quantity>())
            {
                if (string.Equals(value.ToKey(), key, StringComparison.Ordinal))
                {
                    quantity = value;
                    return true;
                }
            }

            // When nothing matches, quantity is left as default(Quantity), the zero value. Callers
            // must rely on the false result, not on the out value.
            quantity = default;
            return false;
        }

        /// <summary>
        /// Обозначение величины для подписей: «Ua», «cos φ».
        /// </summary>
        public static string ToCaption(this Quantity quantity)
        {
            // Captions are separate from keys. For example, PF shows as "cos φ" while its key is
            // "pf", and Udc and Idc show as plain "U" and "I".
            return quantity switch
            {
                Quantity.Ua => "Ua",
                Quantity.Ub => "Ub",
                Quantity.Uc => "Uc",
                Quantity.Uab => "Uab",
                Quantity.Ubc => "Ubc",
                Quantity.Uca => "Uca",
                Quantity.Ia => "Ia",
                Quantity.Ib => "Ib",
                Quantity.Ic => "Ic",
                Quantity.P => "P",
                Quantity.Q => "Q",
                Quantity.S => "S",
                Quantity.F => "f",
                Quantity.PF => "cos φ",
                Quantity.Udc => "U",
                Quantity.Idc => "I",
                Quantity.ThdUa => "THD Ua",
                Quantity.ThdUb => "THD Ub",
                Quantity.ThdUc => "THD Uc",
                Quantity.ThdIa => "THD Ia",
                Quantity.ThdIb => "THD Ib",
                Quantity.ThdIc => "THD Ic",
                _ => quantity.ToString()
            };
        }

        /// <summary>Единица величины.</summary>
        public static string ToUnit(this Quantity quantity)
        {
            // PF is dimensionless and gets an empty unit. THD members reach the IsThd range test
            // only after every named arm has failed to match, and they get "%".
            return quantity switch
            {
                Quantity.Ua or Quantity.Ub or Quantity.Uc or Quantity.Uab or Quantity.Ubc or Quantity.Uca or Quantity.Udc => "В",
                Quantity.Ia or Quantity.Ib or Quantity.Ic or Quantity.Idc => "А",
                Quantity.P => "кВт",
                Quantity.Q => "квар",
                Quantity.S => "кВА",
                Quantity.F => "Гц",
                Quantity.PF => "",
                _ when quantity.IsThd() => "%",
                _ => ""
            };
        }

        /// <summary>Аддитивная величина: токи и мощности, которые можно суммировать.</summary>
        public static bool IsAdditive(this Quantity quantity)
        {
            // Exactly seven members count as summable: the three phase currents, P, Q, S and Idc.
            // Voltages, frequency, PF and THD are excluded.
            return quantity is Quantity.Ia or Quantity.Ib or Quantity.Ic or Quantity.P or Quantity.Q or Quantity.S or Quantity.Idc;
        }

        public static bool IsDirectCurrent(this Quantity quantity)
        {
            // Only these two members are direct-current quantities.
            return quantity is Quantity.Udc or Quantity.Idc;
        }

        public static bool IsThd(this Quantity quantity)
        {
            // The range test depends on the numeric values of ThdUa and ThdIc bounding the THD
            // members. Any member whose value falls between them is also treated as THD and gets
            // the "%" unit.
            return quantity >= Quantity.ThdUa && quantity <= Quantity.ThdIc;
        }
    }
}
