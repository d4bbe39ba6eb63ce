/*
 * Turns Russian interface text into English when the player has chosen English, and otherwise
 * returns it untouched. The choice is one integer in PlayerPrefs: SetEnglish or Toggle write it,
 * and English reads it again on every Translate call. Translate walks a phrase table that is built
 * once and sorted longest key first, and replaces each key found in the text. Keys of three
 * characters or fewer are swapped only when they make up the whole string. A final regular
 * expression then handles the standalone words БОТ, Бот, ВЫ, Вы and Я that are left inside longer
 * strings.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;

namespace Seldavan
{
    /// <summary>English presentation over canonical Russian UI strings.</summary>
    public static class UiLocalization
    {
        /// <summary>
        /// PlayerPrefs key that holds the language choice; renaming it makes existing installs lose
        /// their saved choice and fall back to Russian.
        /// </summary>
        const string LanguageKey = "Seldavan.Language";

        /// <summary>
        /// Read from PlayerPrefs on each access rather than cached, so a toggle affects the very
        /// next Translate call. A missing key yields the default 0, and any stored value other than
        /// 1 counts as Russian.
        /// </summary>
        public static bool English => PlayerPrefs.GetInt(LanguageKey, 0) == 1;

        /// <summary>
        /// Stores 1 for English and 0 for Russian. It saves at once so the choice persists even if
        /// the app stops before Unity's own save on quit.
        /// </summary>
        public static void SetEnglish(bool english)
        {
            PlayerPrefs.SetInt(LanguageKey, english ? 1 : 0);
            PlayerPrefs.Save();
        }

        /// <summary>
        /// Reads the current choice and writes its opposite, so two calls in a row return to the
        /// starting language.
        /// </summary>
        public static void Toggle() => SetEnglish(!English);

        /// <summary>
        /// Built once by the static initializer before Translate first uses it, so the table cannot
        /// change at run time; supporting a new string means adding a pair to BuildPhrases.
        /// </summary>
        static readonly KeyValuePair<string, string>[] Phrases = BuildPhrases();

        /// <summary>
        /// Returns the Russian-to-English pairs as an array ordered by descending key length, which
        /// is the order Translate applies them in.
        /// </summary>
        static KeyValuePair<string, string>[] BuildPhrases()
        {
            // Each pair is a Russian key and its English replacement. Keys must match the source
            // text exactly, including case, punctuation, line breaks and leading or trailing
            // spaces, because the two-string Replace compares ordinally. Trailing spaces let a
            // fragment such as "Ходит " translate the prefix of a longer dynamic string.
            List<KeyValuePair<string, string>> phrases = new()
            {
                new("Оранжевое кольцо — цель, зелёное — следующий шар. Разбой автоматический; забитые шары возвращаются.", "Orange ring marks the target, green marks the next ball. The break is automatic; pocketed balls are respotted."),
                new("Первое касание — только по текущей цели. После каждого удара ход переходит сопернику.", "Hit the current target first. The turn passes after every shot."),
                new("Засчитываются шары подряд от цели. Остальные возвращаются. Каждый шар даёт 1 очко; первый с 4 очками побеждает.", "Consecutive balls from the target count. Other balls are respotted. Each ball earns one point; first to four wins."),
                new("Фол: чужая цель, биток в лузе или за столом, после контакта нет лузы и борта. После потери битка соперник ставит его с руки.", "Foul: wrong first ball, cue ball pocketed or off table, or no rail or pocket after contact. After a cue ball foul, the opponent places it by hand."),
                new("Личные часы идут у текущего игрока. При нуле он проигрывает.", "Only the active player's clock runs. Reaching zero loses the rack."),
                new("После разбоя обычные шары дают по 1 очку. Восьмёрку забивают последней.", "After the break, ordinary balls earn one point each. Pocket the eight last."),
                new("После каждого удара ход переходит сопернику. Когда шары закончились или отрыв недосягаем, побеждает игрок с большим счётом.", "The turn passes after every shot. When balls run out or the lead cannot be caught, the higher score wins."),
                new("Фол: биток в лузе, ранняя восьмёрка, нет касания шара либо после контакта нет борта и лузы. После фола соперник ставит биток с руки.", "Foul: cue ball pocketed, early eight, no ball contact, or no rail or pocket after contact. The opponent then places the cue ball by hand."),
                new("В локальной игре на ход даётся 5 минут. В игре с ботом — 1 минута.", "A local turn lasts five minutes. A Classic turn against the computer lasts one minute."),

                new("ПО СТОЛУ — ПРИЦЕЛ · КИЙ — СИЛА · ТОЧКА — ВРАЩЕНИЕ", "TABLE — AIM · CUE — POWER · TIP — SPIN"),
                new("МЫШЬ: ВЕДИТЕ ПО СТОЛУ — ПРИЦЕЛ · КОЛЕСО — СИЛА · ТЯНИТЕ КИЙ — УДАР · ПКМ/ESC — ОТМЕНА", "MOUSE: DRAG TABLE TO AIM · WHEEL FOR POWER · PULL CUE TO SHOOT · RIGHT CLICK/ESC TO CANCEL"),
                new("ЗАЖМИТЕ ЛКМ И ВЕДИТЕ ПО СТОЛУ — ПРИЦЕЛ · КОЛЕСО — СИЛА · ТЯНИТЕ КИЙ — УДАР", "HOLD LEFT MOUSE AND DRAG TABLE TO AIM · WHEEL FOR POWER · PULL CUE TO SHOOT"),
                new("УПРАВЛЕНИЕ", "CONTROLS"),
                new("ЯЗЫК / LANGUAGE", "LANGUAGE"),
                new("МЫШЬ", "MOUSE"),
                new("КЛАВИАТУРА", "KEYBOARD"),
                new("ЛКМ + движение по столу — поворот прицела", "Hold left mouse + drag table — rotate aim"),
                new("Колесо — сила удара; Ctrl + колесо — масштаб", "Wheel — shot power; Ctrl + wheel — zoom"),
                new("Потянуть кий вниз — удар; ПКМ или Esc — отмена замаха", "Pull cue down — shoot; right click or Esc — cancel stroke"),
                new("A / ← и D / → — прицел влево и вправо", "A / ← and D / → — aim left and right"),
                new("Shift (удерживать) или ТОЧНО — точное прицеливание", "Hold Shift or use PRECISE — fine aiming"),
                new("W / ↑ и S / ↓ — увеличить и уменьшить силу", "W / ↑ and S / ↓ — increase and decrease power"),
                new("Q / E — вращение влево и вправо", "Q / E — left and right spin"),
                new("R / F — верхнее и нижнее вращение", "R / F — top and back spin"),
                new("Пробел / Enter — удар; Enter — поставить биток с руки", "Space / Enter — shoot; Enter — confirm ball in hand"),
                new("Tab — сменить вид; M — точка удара", "Tab — change view; M — cue tip position"),
                new("Новый игрок принимает управление.\nВремя начнётся после нажатия кнопки.", "The next player takes control.\nThe clock starts after confirmation."),
                new("БИТОК С РУКИ · ПОДТВЕРДИТЕ МЕСТО", "BALL IN HAND · CONFIRM POSITION"),
                new("БИТОК С РУКИ · ВЫБЕРИТЕ МЕСТО", "BALL IN HAND · CHOOSE POSITION"),
                new("ДРУГИМ ПАЛЬЦЕМ · НАВЕДЕНИЕ", "USE ANOTHER FINGER TO AIM"),
                new("Кий укорочен · удар доступен", "Cue shortened · shot available"),
                new("ТОЧНЫЙ ПРИЦЕЛ ВКЛ", "PRECISION AIM ON"),
                new("Контрольный удар за право разбития", "Lag shot for the break"),
                new("Ведите вбок — угол · щипок — масштаб", "Drag sideways to aim · pinch to zoom"),
                new("Ведите — обзор · щипок — масштаб", "Drag to orbit · pinch to zoom"),
                new("Время на удар вышло · ход соперника", "Shot time expired · opponent's turn"),
                new("Время игрока истекло", "Player's clock expired"),
                new("После касания не было борта · ход соперника", "No rail after contact · opponent's turn"),
                new("Неверное первое касание · ход соперника", "Wrong first contact · opponent's turn"),
                new("Без забитого шара · ход соперника", "No ball pocketed · opponent's turn"),
                new("Биток в лузе · соперник ставит с кухни", "Cue ball pocketed · opponent places from kitchen"),
                new("Биток за столом · соперник ставит с кухни", "Cue ball off table · opponent places from kitchen"),
                new("Биток в лузе при разбитии", "Cue ball pocketed on the break"),
                new("Стол открыт: первый зачётный удар разбивающего", "Open table: breaker's first scoring shot"),
                new("Разбитие пропущено: биток с руки у соперника", "Break missed: opponent has ball in hand"),
                new("Разбитие без касания: фол", "Break without contact: foul"),
                new("Завершающий шар забит рано: фол", "Final ball pocketed early: foul"),
                new("Неверное первое касание: фол", "Wrong first contact: foul"),
                new("После касания не было борта: фол", "No rail after contact: foul"),
                new("Биток в лузе: фол", "Cue ball pocketed: foul"),
                new("Отрыв недосягаем: партия завершена", "Lead cannot be caught: rack complete"),
                new("Ничья: переигровка партии", "Draw: replay the rack"),
                new("Время вышло: ход соперника", "Time expired: opponent's turn"),
                new(" · ход соперника", " · opponent's turn"),
                new("Забито ", "Pocketed "),
                new("Ход без забитого шара", "No ball pocketed"),
                new("Разбейте пирамиду", "Break the rack"),
                new("Бот разбивает пирамиду", "Computer breaks the rack"),
                new("Партия завершена", "Rack complete"),
                new("Автоматическое разбитие", "Automatic break"),
                new("Вы выиграли матч", "You won the match"),
                new("Бот выиграл матч", "Computer won the match"),
                new("Матч за соперником", "Opponent won the match"),
                new("Партия за соперником", "Opponent won the rack"),
                new("Партию выиграл бот", "Computer won the rack"),
                new("Партия ваша", "You won the rack"),
                new("Ничья · переигровка партии", "Draw · replay the rack"),
                new("Ничья", "Draw"),
                new("ВЫ ВЫИГРАЛИ КОНТРОЛЬНЫЙ УДАР", "YOU WON THE LAG"),
                new("КОНТРОЛЬНЫЙ УДАР ВЫИГРАЛ БОТ", "COMPUTER WON THE LAG"),
                new("Бот выбирает удар", "Computer chooses a shot"),
                new("Бот ставит биток", "Computer places the cue ball"),
                new("Бот прицеливается", "Computer aims"),
                new("Бот отводит кий", "Computer draws the cue"),
                new("БИТОК В ЛУЗЕ · ФОЛ", "CUE BALL POCKETED · FOUL"),
                new("БИТОК В ЛУЗЕ", "CUE BALL POCKETED"),
                new("БИТОК ПОТЕРЯН", "CUE BALL LOST"),
                new("ВРЕМЯ НА УДАР ВЫШЛО", "SHOT TIME EXPIRED"),
                new("НЕВЕРНАЯ ЦЕЛЬ", "WRONG TARGET"),
                new("НЕ БЫЛО БОРТА", "NO RAIL CONTACT"),
                new("НЕ ПО ПОРЯДКУ · ВОЗВРАЩЁН", "OUT OF ORDER · RESPOTTED"),
                new("ФОЛ · ВОЗВРАЩЁН", "FOUL · RESPOTTED"),
                new("ШАРЫ В ДВИЖЕНИИ", "BALLS MOVING"),
                new("Шары в движении", "Balls moving"),
                new("Здесь поставить нельзя", "Cannot place here"),
                new("Место свободно", "Position available"),
                new("МЕСТО ЗАНЯТО", "POSITION OCCUPIED"),
                new("БИТОК С РУКИ", "BALL IN HAND"),
                new("Разбивает ", "Break: "),
                new("Победитель: ", "Winner: "),
                new("Первым ходит: ", "First turn: "),
                new("Ходит ", "Turn: "),
                new("ХОДИТ ", "TURN: "),
                new("Ваш ход", "Your turn"),
                new("Ход соперника", "Opponent's turn"),
                new("Ход бота", "Computer's turn"),
                new("Цель: любой допустимый шар", "Target: any legal ball"),
                new("Цель: шар ", "Target: ball "),
                new("Цель №", "Target #"),
                new("ЦЕЛЬ №", "TARGET #"),
                new("СЛЕДУЮЩИЙ ШАР", "NEXT BALL"),
                new("ЦЕЛЬ", "TARGET"),
                new("СЛЕД №", "NEXT #"),
                new("ЗАБИТО ", "POCKETED "),
                new(" В ЛУЗЕ", " POCKETED"),
                new(" ОЧКОВ", " POINTS"),
                new("Бильярд · выберите, с кем играть", "Billiards · choose your opponent"),
                new("Настройки и правила покажем до начала матча", "Settings and rules appear before the match"),
                new("Выберите игру", "Choose a game"),
                new("Дисциплина и соперник", "Discipline and opponent"),
                new("Против компьютера", "Against computer"),
                new("Вдвоём на одном устройстве", "Two on one device"),
                new("Настройки · вдвоём", "Settings · two players"),
                new("Выбрать новую игру", "Choose a new game"),
                new("Выбрать профиль", "Choose profile"),
                new("Новое имя для игрока ", "New name for player "),
                new("Новое имя", "New name"),
                new("Имя игрока", "Player name"),
                new("Ваш профиль", "Your profile"),
                new("ВАШ ПРОФИЛЬ", "YOUR PROFILE"),
                new("Создать профиль", "Create profile"),
                new("Не удалось сохранить профиль", "Could not save profile"),
                new("Выберите два разных профиля", "Choose two different profiles"),
                new("Выберите профиль", "Choose a profile"),
                new("Имя: от 1 до 20 символов", "Name must have 1 to 20 characters"),
                new("Имя содержит недопустимый символ", "Name contains an invalid character"),
                new("Такое имя уже есть", "That name already exists"),
                new("Поделиться журналом", "Share playtest log"),
                new("Журнал сохраняется автоматически", "The log is saved automatically"),
                new("Пока нет данных для экспорта", "No data to export yet"),
                new("Открыт выбор приложения для отправки", "Choose an app to share"),
                new("Журнал загружен в браузере", "Log downloaded in browser"),
                new("Ошибка экспорта: ", "Export error: "),
                new("JSONL скопирован · ", "JSONL copied · "),
                new("ПЕРЕДАЙТЕ ТЕЛЕФОН", "PASS THE DEVICE"),
                new("ГОТОВ · НАЧАТЬ ХОД", "READY · START TURN"),
                new("НАЧАТЬ ПАРТИЮ", "START RACK"),
                new("УЧАСТНИКИ", "PLAYERS"),
                new("ПОДСВЕТИТЬ ШАРЫ", "HIGHLIGHT BALLS"),
                new("ПОСТАВИТЬ БИТОК", "PLACE CUE BALL"),
                new("СОЗДАТЬ", "CREATE"),
                new("СБРОС", "RESET"),
                new("СДВИГ", "DRAG"),
                new("ОТМЕНА", "CANCEL"),
                new("ИГРАТЬ", "PLAY"),
                new("МЕНЮ", "MENU"),
                new("Пауза", "Pause"),
                new("Продолжить", "Continue"),
                new("Начать партию", "Start rack"),
                new("Ещё партия", "Another rack"),
                new("Закончить", "Finish"),
                new("Новый матч", "New match"),
                new("Переиграть", "Replay"),
                new("Следующая партия", "Next rack"),
                new("НАЗАД", "BACK"),
                new("Назад", "Back"),
                new("ПРАВИЛА", "RULES"),
                new("ПРАВИЛА CLASSIC", "CLASSIC RULES"),
                new("ПРАВИЛА ROTATION", "ROTATION RULES"),
                new("CLASSIC · ПРАВИЛА", "CLASSIC · RULES"),
                new("ROTATION · ПРАВИЛА", "ROTATION · RULES"),
                new("ОБЫЧНЫЕ ШАРЫ → ВОСЬМЁРКА", "ORDINARY BALLS → EIGHT"),
                new("ШАРЫ · ЖМИ", "BALLS · TAP"),
                new("ТОЧНО\nВКЛ", "PRECISE\nON"),
                new("ТОЧНО\nВЫКЛ", "PRECISE\nOFF"),
                new("ТОЧКА", "TIP"),
                new("ТЯНИ ↓", "PULL ↓"),
                new("СИЛА", "POWER"),
                new("ВИД", "VIEW"),
                new("ВИД\n", "VIEW\n"),
                new("НОВЫЙ", "NEW"),
                new("Звук · включён", "Sound · on"),
                new("Звук · выключен", "Sound · off"),
                new("Гость", "Guest"), new("Новичок", "Beginner"), new("Обычный", "Regular"), new("Сильный", "Strong"),
                new("НОВИЧОК", "BEGINNER"), new("ОБЫЧНЫЙ", "REGULAR"), new("СИЛЬНЫЙ", "STRONG"),
                new("УРОВЕНЬ БОТА · ", "COMPUTER LEVEL · "), new("УРОВЕНЬ", "LEVEL"), new("ИГРОК 1", "PLAYER 1"), new("ИГРОК 2", "PLAYER 2"), new("ИГРОК · ", "PLAYER · "),

                new("УДАР · ", "SHOT · "), new("ФОЛ · ", "FOUL · "), new("ПЕРВЫЙ · ", "STARTER · "), new("ПО ОЧЕРЕДИ", "ALTERNATE"),
                new("СЛУЧАЙНО", "RANDOM"), new("КУХНЯ", "KITCHEN"), new("ВЕСЬ СТОЛ", "FULL TABLE"), new("БЕЗ ЛИМИТА", "NO LIMIT"),
                new("ШАРОВ", "BALLS"), new("ПАРТИЯ ", "RACK "), new("ПАРТИЯ", "RACK"), new("Сет ", "Set "), new(" сет", " sets"),
                new("очк.", "pts"), new("шар.", "balls"), new(" мин ", " min "), new(" сек", " sec"), new("\nВремя  ", "\nTime  "),
                new("\nСчёт по сетам  ", "\nSets  "), new("\nУдары  ", "\nShots  "), new("\nФолы  ", "\nFouls  "),
                new(" · ФОЛ", " · FOUL"), new(" ОЧК. · ", " PTS · "), new(" ШАР.", " BALLS"), new(" С", " SEC"),
                new("Очки  ", "Points  "), new("КОНТАКТ №", "CONTACT #"), new("ОТ БОРТА · ", "FROM RAIL · "), new("ПРЯМО · ", "DIRECT · "),
                new("Кино", "Cinematic"), new("Сверху", "Top"), new("У стола", "Table view"), new("Стол", "Table"), new("Прицел", "Aim"),

                new("ЛУЗА ", "POCKET "), new("ШАР №", "BALL #"), new("ШАР ", "BALL "), new("ДАБЛ", "DOUBLE"), new("ТРИПЛ", "TRIPLE"),
                new("ДУПЛЕТ", "BANK"), new("ОБХОД", "KICK"), new("ШАМПУР", "SKEWER"), new("ПРОСТРЕЛ", "PASS"), new("В ЛУЗУ", "POCKETED"),
                new("ИТОГ УДАРА", "SHOT RESULT"), new("ПОСЛЕДНИЙ ШАР", "LAST BALL"), new("Бот", "Computer"), new("БОТ", "COMPUTER"),
                new("Вы", "You"), new("ВЫ", "YOU"), new("Игрок", "Player"), new("ИГРОК", "PLAYER"), new("Я", "ME")
            };
            // Puts longer keys first so a phrase is replaced before any shorter key inside it can
            // break it up. For example, "ПРАВИЛА CLASSIC" (15 characters) must become "CLASSIC
            // RULES" before "ПРАВИЛА" (7) is tried; in the other order the text would end as
            // "RULES CLASSIC". List.Sort is not stable, so keys of equal length have no guaranteed
            // order.
            phrases.Sort((a, b) => b.Key.Length.CompareTo(a.Key.Length));
            // Copies the sorted list into an array that the static field keeps for the lifetime of
            // the program.
            return phrases.ToArray();
        }

        /// <summary>
        /// Called with Russian text that is ready for display, and returns the English form when
        /// English is selected. Text that no key matches comes back unchanged, so a missing phrase
        /// shows up as Russian in the English interface.
        /// </summary>
        public static string Translate(string source)
        {
            // Returns early in Russian mode, and for null or empty input, so neither the table nor
            // the regex ever sees a null string.
            if (!English || string.IsNullOrEmpty(source)) return source;
            // Works on a copy so that each phrase in turn sees the text as already rewritten by
            // all longer phrases.
            string s = source;
            // Goes through every phrase even after a match, because one string can hold several
            // keys, such as a prefix and a suffix.
            foreach (KeyValuePair<string, string> phrase in Phrases)
            {
                // Short keys such as "ВИД", " С", "Вы" or "Я" would otherwise corrupt longer words
                // that contain them, so they apply only when they are the whole remaining string.
                // They come last in the sort, so "ВИД" on its own becomes "VIEW", while "ВИД\n"
                // (four characters) was already handled by ordinary replacement.
                if (phrase.Key.Length <= 3) { if (s == phrase.Key) s = phrase.Value; }
                else s = s.Replace(phrase.Key, phrase.Value);
            }

            // Catches the bot and pronoun words that the whole-string rule skipped when they sit
            // inside a longer text. The lookarounds require that no Unicode letter, Cyrillic or
            // Latin, comes right before or after, so "Вы" inside a longer word is left alone. For
            // example, "Ходит Бот" first becomes "Turn: Бот" through the "Ходит " phrase, and this
            // step turns it into "Turn: Computer". The last branch of the callback needs no test
            // because only "Я" can reach it.
            s = Regex.Replace(s, @"(?<!\p{L})(БОТ|Бот|ВЫ|Вы|Я)(?!\p{L})", match =>
                match.Value == "БОТ" ? "COMPUTER" :
                match.Value == "Бот" ? "Computer" :
                match.Value == "ВЫ" ? "YOU" :
                match.Value == "Вы" ? "You" :
                "ME");
            // Returns the translated text; any Russian that neither the table nor the regex
            // matched is left as it was.
            return s;
        }
    }
}
