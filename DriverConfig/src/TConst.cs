/*
 * Maps device-type numbers to display names and back, and expands calculated parameters written in
 * square brackets inside template strings. GetBranchStringForCalc replaces %B, %C and later
 * letters with ancestor addresses found by GetSomeParentAddr, leaving %A untouched.
 * GetCalculatedStringForCalc then puts the device's own address in place of %A, evaluates the
 * arithmetic through Evaluate, and writes the whole-number result in place of the bracket. A
 * bracket whose first percent code is not %A stays as text in that second step, so parent letters
 * must already have been substituted by the first. GetFloatFromDBString parses comma-decimal
 * numbers.
 */
using System;
using System.Globalization;
using System.Xml.XPath;
using BastionCommonConst;
using System.Text.RegularExpressions;

namespace DriverConfig
{
    public static partial class TConst
    {
        #region Список типов устройств, которые могут быть присвоены дерефвьинодам драйвера
        /// <summary>
        /// Возврат названия типа устройства по его номеру.
        /// </summary>
        public static string GetDevTypeByID(int ADevType)
        {
            // Codes 0 to 48 each have a name, and any other value, negative ones included, falls
            // to the default text; the names must stay identical to the labels in
            // GetDevTypeByName, which compares them exactly and case-sensitively.
            switch (ADevType)
            {
                case 0:
                    return "Драйвер";                         // 0
                case 1:
                    return "Камера";                         // 1
                case 2:
                    return "Камера на поворотнике";          // 2
                case 3:
                    return "Дверь";                           // 3
                case 4:
                    return "Ворота";                              // 4
                case 5:
                    return "Контроллер";                          // 5
                case 6:
                    return "Охранный шлейф";                 // 6
                case 7:
                    return "Металлодетектор";                // 7
                case 8:
                    return "Пожарный шлейф";                 // 8
                case 9:
                    return "Тревожная кнопка";               // 9
                case 10:
                    return "Выход";                               // 10
                case 11:
                    return "План";                                // 11
                case 12:
                    return "Тревожный вход";                 // 12
                case 13:
                    return "Раздел";                              // 13
                case 14:
                    return "Дымовой датчик";                 // 14
                case 15:
                    return "Тепловой датчик";                // 15
                case 16:
                    return "Пожарная кнопка";                // 16
                case 17:
                    return "Адресный подшлейф";              // 17
                case 18:
                    return "Пожарная группа";                // 18
                case 19:
                    return "Считыватель";                    // 19
                case 20:
                    return "Клавиатура";                     // 20
                case 21:
                    return "Круглосуточная охранная зона";   // 21
                case 22:
                    return "Турникет";                        // 22
                case 23:
                    return "Модуль мониторинга";             // 23
                case 24:
                    return "Модуль управления";              // 24
                case 25:
                    return "Шлюз";                            // 25
                case 26:
                    return "Сервер";                              // 26
                case 27:
                    return "Группа разделов";                // 27
                case 28:
                    return "Сетевой контроллер";             // 28
                case 29:
                    return "Оператор";                            // 29
                case 30:
                    return "Пользователь";                    // 30 
                case 31:
                    return "Локальный раздел";                   // 31
                case 32:
                    return "Адресное устройство";            // 32
                case 33:
                    return "Радиорасширитель охранно-пожарный"; // 33
                case 34:
                    return "Глобальный раздел";                  // 34
                case 35:
                    return "Маршрут";                            // 35
                case 36:
                    return "Контрольная точка";                  // 36
                case 37:
                    return "Виртуальное устройство типа 1";      // 37
                case 38:
                    return "Виртуальное устройство типа 2";      // 38
                case 39:
                    return "Виртуальное устройство типа 3";      // 39
                case 40:
                    return "Сетевая группа";                     // 40
                case 41:
                    return "Контроллер Elsys-MB-IP";             // 41
                case 42:
                    return "Порт";                               // 42
                case 43:
                    return "Группа устройств";                   // 43
                case 44:
                    return "Панель Esa";                        // 44
                case 45:
                    return "Панель Mesa";                        // 45       
                case 46:
                    return "Сценарий";                           // 46
                case 47:
                    return "Группа управления охраной";          // 47
                case 48:
                    return "Светильник";                         // 48
                // This name is not listed in GetDevTypeByName, so an unknown code does not survive
                // a round trip: 99 gives this text, which maps back to 0.
                default:
                    return "Неизвестное устройство";
            }
        }
        /// <summary>
        /// Возврат типа устройства в виде числа по заданному названию
        /// </summary>
        public static int GetDevTypeByName(string ADevTypeName)
        {
            // Comparison is exact, so a name with extra spaces or different letter case is not
            // matched.
            switch (ADevTypeName)
            {
                case "Драйвер":                         // 0
                    return 0;
                case "Камера":                         // 1
                    return 1;
                case "Камера на поворотнике":          // 2
                    return 2;
                case "Дверь":                           // 3
                    return 3;
                case "Ворота":                              // 4
                    return 4;
                case "Контроллер":                          // 5
                    return 5;
                case "Охранный шлейф":                 // 6
                    return 6;
                case "Металлодетектор":                // 7
                    return 7;
                case "Пожарный шлейф":                 // 8
                    return 8;
                case "Тревожная кнопка":               // 9
                    return 9;
                case "Выход":                               // 10
                    return 10;
                case "План":                                // 11
                    return 11;
                case "Тревожный вход":                 // 12
                    return 12;
                case "Раздел":                              // 13
                    return 13;
                case "Дымовой датчик":                 // 14
                    return 14;
                case "Тепловой датчик":                // 15
                    return 15;
                case "Пожарная кнопка":                // 16
                    return 16;
                case "Адресный подшлейф":              // 17
                    return 17;
                case "Пожарная группа":                // 18
                    return 18;
                case "Считыватель":                    // 19
                    return 19;
                case "Клавиатура":                     // 20
                    return 20;
                case "Круглосуточная охранная зона":   // 21
                    return 21;
                case "Турникет":                        // 22
                    return 22;
                case "Модуль мониторинга":             // 23
                    return 23;
                case "Модуль управления":              // 24
                    return 24;
                case "Шлюз":                            // 25
                    return 25;
                case "Сервер":                              // 26
                    return 26;
                case "Группа разделов":                // 27
                    return 27;
                case "Сетевой контроллер":             // 28
                    return 28;
                case "Оператор":                            // 29
                    return 29;
                case "Пользователь":                    // 30 
                    return 30;
                case "Локальный раздел":                   // 31
                    return 31;
                case "Адресное устройство":            // 32
                    return 32;
                case "Радиорасширитель охранно-пожарный": // 33
                    return 33;
                case "Глобальный раздел":                  // 34
                    return 34;
                case "Маршрут":                            // 35
                    return 35;
                case "Контрольная точка":                  // 36
                    return 36;
                case "Виртуальное устройство типа 1":      // 37
                    return 37;
                case "Виртуальное устройство типа 2":      // 38
                    return 38;
                case "Виртуальное устройство типа 3":      // 39
                    return 39;
                case "Сетевая группа":                     // 40
                    return 40;
                case "Контроллер Elsys-MB-IP":             // 41
                    return 41;
                case "Порт":                               // 42
                    return 42;
                case "Группа устройств":                   // 43
                    return 43;
                case "Панель Esa":                        // 44
                    return 44;
                case "Панель Mesa":                        // 45
                    return 45;
                case "Сценарий":                           // 46
                    return 46;
                case "Группа управления охраной":          // 47
                    return 47;
                case "Светильник":                         // 48
                    return 48;
                // Unmatched names, null included, return 0, the same value as "Драйвер", so
                // callers cannot tell an unknown name from the driver type.
                default:
                    return 0;
            }
        }
        #endregion

        //! Возвращает значение the address of some parent with defined level
        public static int GetSomeParentAddr(int ANextParentCounter, TDeviceNodeData ANode)
        {
            // e stays 0 when the walk cannot reach the requested level, so 0 doubles as the result
            // for a missing ancestor.
            int e = 0;
            TDeviceNodeData a = ANode;
            // Level 0 is the node itself and level n is the n-th ancestor; for node (Addr 3) →
            // parent (Addr 7) → grandparent (Addr 12), counter 1 returns 7 and counter 2 returns
            // 12, while a negative counter skips the loop and returns 0.
            if (ANextParentCounter == 0)
                e = a.Addr;
            else
                for (int i = 1; i <= ANextParentCounter; i++)
                {
                    // Running out of ancestors stops the walk before any address is read, so with
                    // only one parent a counter of 2 returns 0, not the parent's address.
                    if (a.Parent == null) break;
                    a = a.Parent;
                    // Only the address reached at the final step is kept; ancestors passed on the
                    // way are not read.
                    if (i == ANextParentCounter)
                        e = a.Addr;
                }

            return e;
        }

        //! подстановка значения из предка для
        //! задавания функции вычисления времени, нужно при добавлении прибора из шаблона
        public static string GetBranchStringForCalc(string AName, TDeviceNodeData ADeviceNodeData)
        {
            // e receives the substitutions while AName stays unchanged for the log message.
            string e = AName;
            int l, t;
            int startIndex = -1;
            try
            {
                while (e.IndexOf("[", startIndex + 1, System.StringComparison.Ordinal) >= 0)
                {
                    startIndex = l = e.IndexOf("[", startIndex + 1, System.StringComparison.Ordinal);                // нашли скобочки с калькулируемым параметром
                    // t is one past the closing "]", so s includes both brackets; with no "]" t
                    // becomes 0, and the Substring below throws unless the "[" is at position 0,
                    // where s is empty and the bracket is skipped.
                    t = e.IndexOf("]", startIndex + 1, System.StringComparison.Ordinal) + 1;
                    string s = e.Substring(l, t - l);         // подстрока с формулой для вычисления
                    int tS = -1;
                    // поиск параметров внутри (ищем процент, а потом букву предка

                    while (s.IndexOf("%", tS + 1, System.StringComparison.Ordinal) > 0)
                    {
                        // tS moves to each percent in turn, searching from one past the previous
                        // one so none is handled twice; the loop test may use "> 0" because
                        // position 0 of s is the "[".
                        tS = s.IndexOf("%", tS + 1, System.StringComparison.Ordinal);
                        // A percent followed by a space or standing last is not a parameter code
                        // and is stepped over.
                        if (s.Length > tS + 1 && s[tS + 1].ToString() != " ")
                        {
                            // A code is always two characters, the percent and one letter, so
                            // "%BC" reads as %B followed by C.
                            int tE = tS + 2;
                            string sx = s.Substring(tS, tE - tS).ToUpper();     // вырезали процент и букву

                            // Without a node, parent letters are left in place for a later call.
                            if (ADeviceNodeData != null)
                                if (sx != "%A")                // не меняем %A, не трогаем ADeviceNodeData , прибор еще не создан
                                {
                                    // B gives 1 (parent), C gives 2 (grandparent) and so on;
                                    // because sx is upper-cased, %b and %B behave alike, and a
                                    // non-letter gives -1, for which GetSomeParentAddr returns 0.
                                    int iz = "ABCDEFGHIJKLMNOPQRSTUVWXYZ".IndexOf(sx[1].ToString(), StringComparison.Ordinal);     // индекс буквы в алфавите
                                    // Example: "[%A+%B*10]" with a parent at address 4 becomes
                                    // "[%A+4*10]", leaving %A for GetCalculatedStringForCalc.
                                    int parentAddr = GetSomeParentAddr(iz, ADeviceNodeData);

                                    // Replaces the whole formula text everywhere in e, so
                                    // identical formulas elsewhere in the string are substituted
                                    // at the same time; s follows the substituted text, so the next
                                    // "%" in this formula is found in e as well.
                                    string sNew = s.Replace(s.Substring(tS, tE - tS), parentAddr.ToString());
                                    e = e.Replace(s, sNew);
                                    s = sNew;
                                }
                        }
                        else
                            tS++;
                    }
                }
            }
            catch (Exception ex)
            {
                // The exception ends all further substitution; e is returned with the brackets
                // handled before it.
                TLogCommonFunc.DebugMes("Ошибка вычисления калькулируемого параметра GetBranchStringForCalc. Строка=" + AName + ", exception: " + ex.Message);
            }

            return e;
        }
        //! Динамическое вычисление функций
        static double Evaluate(string AExpression)
        {
            // Quick and dirty expression evaluator
            string v = new Regex(@"([\+\-\*])") // Any +,-,* replace with " $1 "
                .Replace(AExpression, @" $1 ")
                .Replace("/", " div ")
                .Replace("%", " mod ");
            // Spacing around +, - and * keeps each operator a separate token, and "/" and "%"
            // become the XPath operators div and mod; example: "5*2+1" becomes "number(5 * 2 +
            // 1)", which evaluates to 11, while a malformed expression throws from the XPath
            // evaluation.
            string xpathExpression = "number(" + v + ")";

            // The expression refers to no nodes, so a one-element document only supplies a
            // navigator to evaluate on; number() makes the result a double, which is unboxed here.
            return (double)new XPathDocument(new System.IO.StringReader("<r/>")).CreateNavigator().Evaluate(xpathExpression);
        }

        //! подстановка в строку сохранения значения от высчитанного параметра
        public static string GetCalculatedStringForCalc(string AName, int ACurrentAddr)
        {
            // e collects the results while s is the unscanned remainder, cut after each bracket so
            // every search runs on later text only.
            string e = AName;
            string s = AName;

            try
            {
                int startIndex = -1;

                // An empty remainder ends the loop even if the last cut left nothing.
                while (s != "" && s.IndexOf("[", startIndex + 1, StringComparison.Ordinal) >= 0)
                {
                    startIndex = s.IndexOf("[", startIndex + 1, StringComparison.Ordinal);                // нашли скобочки с калькулируемым параметром
                    // te is one past the closing "]"; when there is none, IndexOf returns -1,
                    // Math.Min keeps -1 and te is 0.
                    int te = Math.Min(s.IndexOf("]", startIndex + 1, StringComparison.Ordinal), s.Length - 1) + 1;
                    string s1 = s.Substring(startIndex, te - startIndex);                // подстрока с формулой для вычисления
                    // The brackets are stripped so only the arithmetic reaches Evaluate.
                    string s2 = s1.Replace("[", "").Replace("]", "");

                    // Only the first percent code in the formula decides whether it is calculated.
                    int tS = s2.IndexOf("%", 0, StringComparison.Ordinal);                          // поиск параметров внутри
                    if (tS >= 0)
                    {
                        // A percent in last position leaves no letter, so Substring throws and
                        // processing stops in the catch.
                        string sx = s2.Substring(tS, 2);                            // вырезали процент и букву

                        // Any other first code, such as a parent letter not yet substituted by
                        // GetBranchStringForCalc, leaves the bracket untouched in e.
                        if ((sx).ToUpper() == "%A")
                        {
                            // подходит
                            s2 = s2.Replace(sx, ACurrentAddr.ToString()).ToLower();
                            // With ACurrentAddr 5, "[%A*2+1]" gives "5*2+1" and res 11; Replace is
                            // case-exact, so only the spelling of %A found first is replaced, and
                            // ToLower keeps any div or mod written in the formula in the lower
                            // case XPath requires.
                            double res = Evaluate(s2);

                            // The result is truncated and made non-negative, so 2.5 becomes 2 and
                            // -7 becomes 7; a value large enough to print in exponent form fails
                            // long.Parse, and every copy of the same bracket text in e is replaced
                            // at once.
                            e = e.Replace(s1, long.Parse(Math.Abs(Math.Truncate(res)).ToString(CultureInfo.InvariantCulture)).ToString());
                        }
                    }

                    // Everything up to and including the "]" is dropped, so the next search sees
                    // only later text.
                    s = s.Substring(te, s.Length - te);
                    // The shortened string is searched again from its start; without a "]" it was
                    // not shortened and the search goes on after the current position.
                    if (te > 0) startIndex = -1;
                }
            }
            catch (Exception ex)
            {
                // Brackets calculated before the error stay substituted in the returned e.
                TLogCommonFunc.DebugMes("Ошибка вычисления калькулируемого параметра GetCalculatedStringForCalc. Строка=" + AName + ", адрес=" + ACurrentAddr + ", exception: " + ex.Message);
            }

            return e;
        }

        //! перевод строки из базы данных (с разделителем ",") в число типа single
        public static Single GetFloatFromDBString(string ASourceString)
        {
            // CurrentCulture cannot be changed, so a clone is changed instead; its other settings,
            // such as the group separator, still apply.
            System.Globalization.CultureInfo tempCulture = (System.Globalization.CultureInfo)System.Globalization.CultureInfo.CurrentCulture.Clone();
            tempCulture.NumberFormat.NumberDecimalSeparator = ",";

            // NumberStyles.Any also accepts signs, group separators, currency symbols and
            // exponents, so "12,5" gives 12.5; invalid or null text throws from Single.Parse, and
            // nothing here catches it.
            return Single.Parse(ASourceString, NumberStyles.Any, tempCulture);
        }
    }
}
