/*
 * Builds a fixed, Russian-language help tree for the level gauge configuration program as plain
 * data. Each HelpTopic node carries a title, an ordered list of content blocks and optional child
 * topics. The static Topics property calls the four top-level factory methods once, and each
 * factory calls the factories of its own children, so the nesting of the tree mirrors the call
 * graph of the private methods. Blocks are paragraphs, headings, bulleted lists and images. A
 * consumer walks Topics and each topic's Children recursively and reads Blocks in list order.
 */
using System.Collections.Generic;

namespace HartLevelMonitor.UI.Forms;

/// <summary>
/// Plain text block. Text may contain \n to split one block into several lines, as several entries
/// below do. Being a record, it compares by the value of Text.
/// </summary>
internal sealed record ParagraphBlock(string Text) : HelpBlock;

/// <summary>
/// Bulleted list block. Header is a required positional parameter, yet every list in this file
/// passes an empty string and puts any heading in a preceding HeaderBlock or paragraph instead.
/// Items keep their order, and one item may itself hold \n with leading spaces to show nested
/// sub-points.
/// </summary>
internal sealed record BulletListBlock(
    string Header,
    IReadOnlyList<string> Items) : HelpBlock;

/// <summary>
/// Picture block that carries only a bare file name such as help_general.png, with no directory, so
/// whatever displays it has to locate the file. Caption holds the descriptive text paired with the
/// picture.
/// </summary>
internal sealed record ImageBlock(
    string FileName,
    string Caption) : HelpBlock;

/// <summary>
/// Node of the help tree. Unlike the block records it is a class, so two topics with the same title
/// and content are still distinct by reference.
/// </summary>
internal sealed class HelpTopic
{
    public string Title { get; }
    /// <summary>
    /// Ordered content of this topic alone; the blocks of child topics are held by those children
    /// and are not repeated here.
    /// </summary>
    public IReadOnlyList<HelpBlock> Blocks { get; }
    /// <summary>
    /// Never null after construction: a leaf topic holds an empty list rather than null, so callers
    /// can recurse into Children without a null check.
    /// </summary>
    public IReadOnlyList<HelpTopic> Children { get; }

    /// <summary>
    /// title and blocks are stored as passed, with no copy and no validation. A caller that keeps
    /// and mutates the list it passed would therefore change this topic. Only the optional children
    /// argument is normalized.
    /// </summary>
    public HelpTopic(
        string title,
        IReadOnlyList<HelpBlock> blocks,
        IReadOnlyList<HelpTopic>? children = null)
    {
        Title = title;
        Blocks = blocks;
        // Array.Empty returns one cached instance per element type, so every leaf topic shares the
        // same empty array instead of allocating its own.
        Children = children ?? System.Array.Empty<HelpTopic>();
    }
}

/// <summary>
/// Holds the whole help text as code. The private factories are called only from Topics or from one
/// another, and each returns a new HelpTopic.
/// </summary>
internal static class HelpContent
{
    /// <summary>
    /// Initialized once by the type initializer of HelpContent, so every read returns the same tree
    /// instance. The four entries are the roots of the tree, and their order here is the order in
    /// which a consumer enumerating Topics meets them.
    /// </summary>
    public static IReadOnlyList<HelpTopic> Topics { get; } =
    [
        GeneralDescription(),
        MenuPanel(),
        SidePanels(),
        MainWindow()
    ];

    /// <summary>
    /// Root topic with no children. It holds a one-line purpose statement, an intro list whose
    /// three bullets name the other root topics (menu panel, side panels, main window) in the same
    /// order as in Topics, and a screenshot of the whole program.
    /// </summary>
    private static HelpTopic GeneralDescription() =>
        new(
            "Общее описание",
            [
                new ParagraphBlock(
                    "Программа «ULTRA Device Manager» предназначена для настройки и диагностики рефлекс-радарного уровнемера УЛЬТРАФЛЕКС 1300."),
                new ParagraphBlock(
                    "Структура программы состоит из следующих составных частей:"),
                new BulletListBlock(
                    "",
                    new[]
                    {
                        "Панель меню;",
                        "Боковые панели;",
                        "Основное окно."
                    }),
                new ParagraphBlock("Внешний вид программы представлен на рисунке ниже."),
                new ImageBlock(
                    "help_general.png",
                    "Внешний вид программы «ULTRA Device Manager»")
            ]);

    /// <summary>
    /// Leaf topic for the menu bar. After the screenshot, each of the three menu tabs (File,
    /// Options, Help) gets a HeaderBlock followed by one paragraph whose \n-separated lines each
    /// describe one button. The Options text says the refresh button reads only the main-window tab
    /// currently open, and that the interface language can be switched between Russian and English.
    /// </summary>
    private static HelpTopic MenuPanel() =>
        new(
            "Панель меню",
            [
                new ParagraphBlock("Внешний вид панели меню представлен на рисунке ниже."),
                new ImageBlock(
                    "help_menu.png",
                    "Внешний вид панели меню"),
                new ParagraphBlock("Панель меню состоит из трёх вкладок:"),
                new HeaderBlock("Файл"),
                new ParagraphBlock(
                    "Вкладка «Файл» содержит кнопку «Выход».\n" +
                    "Кнопка «Выход» позволяет выполнить выход из программы «ULTRA Device Manager»."),
                new HeaderBlock("Опции"),
                new ParagraphBlock(
                    "Вкладка «Опции» содержит кнопки «Запросить параметры вкладки» и «Выбор языка».\n" +
                    "Кнопка «Запросить параметры вкладки» позволяет считать параметры вкладки в основном окне («Базовые настройки», «Дополнительные настройки» → «Применение»), на которой в данный момент находится пользователь.\n" +
                    "Кнопка «Выбор языка» позволяет изменить язык интерфейса программы «ULTRA Device Manager» на «Русский» или «English».\n" +
                    "Примечание: Язык интерфейса «English» находится в стадии разработки."),
                new HeaderBlock("Помощь"),
                new ParagraphBlock(
                    "Вкладка «Помощь» содержит кнопки «Справка» и «О программе».\n" +
                    "Кнопка «Справка» позволяет перейти в окно «Справка» с описанием программы.\n" +
                    "Кнопка «О программе» позволяет перейти в окно с наименованием и версией программы.")
            ]);

    /// <summary>
    /// Container topic whose own blocks are just a two-item list naming the left and right side
    /// panels. The details live in the two child topics passed as the third argument, in the same
    /// order as the list.
    /// </summary>
    private static HelpTopic SidePanels() =>
        new(
            "Боковые панели",
            [
                new ParagraphBlock("Боковые панели включают:"),
                new BulletListBlock(
                    "",
                    new[]
                    {
                        "Левая боковая панель;",
                        "Правая боковая панель."
                    })
            ],
            [
                LeftSidePanel(),
                RightSidePanel()
            ]);

    /// <summary>
    /// Leaf under the side-panels topic. The four groups of the left panel are listed first, then
    /// each gets its own HeaderBlock in the same order. The groups are: configuration read/write
    /// and save/load to a json file, where loading writes nothing to the device until the write
    /// button is pressed; shortcuts to the echogram and trend sub-tabs; access level with a service
    /// password; and date setting.
    /// </summary>
    private static HelpTopic LeftSidePanel() =>
        new(
            "Левая боковая панель",
            [
                new ParagraphBlock("Внешний вид левой боковой панели представлен на рисунке ниже."),
                new ImageBlock(
                    "help_left_panel.png",
                    "Внешний вид левой боковой панели"),
                new ParagraphBlock("Левая боковая панель включает следующие группы:"),
                new BulletListBlock(
                    "",
                    new[]
                    {
                        "Параметры конфигурации;",
                        "Графическая информация;",
                        "Пользователь;",
                        "Установка даты."
                    }),
                new HeaderBlock("Параметры конфигурации"),
                new ParagraphBlock("Группа «Параметры конфигурации» включает в себя четыре кнопки:"),
                new BulletListBlock(
                    "",
                    new[]
                    {
                        "«Читать из устройства» - выполняется чтение всех параметров из устройства;",
                        "«Записать в устройство» - выполняется запись всех параметров в устройство;",
                        "«Сохранить на диск» - появляется окно выбора имени файла и места расположения для сохранения всех параметров устройства в файл с расширением «json»;",
                        "«Загрузить с диска» - появляется окно для выбора файла с расширением «json» с последующей загрузкой данного файла в программу. При необходимости записи загруженного файла в устройство необходимо нажать кнопку «Записать в устройство»."
                    }),
                new HeaderBlock("Графическая информация"),
                new BulletListBlock(
                    "",
                    new[]
                    {
                        "«Эхограмма» - автоматический переход в подвкладку «Эхограмма» вкладки «Диагностика»;",
                        "«Тренд» - автоматический переход в подвкладку «Тренд» вкладки «Диагностика»."
                    }),
                new HeaderBlock("Пользователь"),
                new ParagraphBlock(
                    "Группа «Пользователь» предоставляет выбор уровня доступа к устройству. В выпадающем окне доступны варианты «Пользователь» и «Сервис». При выборе уровня «Сервис» необходимо ввести сервисный пароль и нажать «Войти». Для проверки корректности ввода пароля нажать кнопку «Скрыть/показать пароль»."),
                new HeaderBlock("Установка даты"),
                new ParagraphBlock("Группа «Установка даты» позволяет установить текущую дату.")
            ]);

    /// <summary>
    /// Leaf under the side-panels topic, with the same pattern as the left panel: screenshot, list
    /// of three groups, then a HeaderBlock per group. It covers the five device identification
    /// fields, reading the dynamic variables PV, SV, TV and QV plus the current output on Start,
    /// and reading the device status log.
    /// </summary>
    private static HelpTopic RightSidePanel() =>
        new(
            "Правая боковая панель",
            [
                new ParagraphBlock("Внешний вид правой боковой панели представлен на рисунке ниже."),
                new ImageBlock(
                    "help_right_panel.png",
                    "Внешний вид правой боковой панели"),
                new ParagraphBlock("Правая боковая панель включает следующие группы:"),
                new BulletListBlock(
                    "",
                    new[]
                    {
                        "Информация об устройстве;",
                        "Измеренные значения;",
                        "Журнал статуса."
                    }),
                new HeaderBlock("Информация об устройстве"),
                new ParagraphBlock("Группа «Информация об устройстве» отображает идентификационные данные:"),
                new BulletListBlock(
                    "",
                    new[]
                    {
                        "«Изготовитель» - наименование организации-производителя;",
                        "«Тип устройства» - наименование устройства;",
                        "«Серийный номер» - заводской номер организации-производителя;",
                        "«Версия ПО» - версия программного обеспечения;",
                        "«Версия АО» - версия аппаратного обеспечения."
                    }),
                new HeaderBlock("Измеренные значения"),
                new ParagraphBlock(
                    "При нажатии на кнопку «Старт» выполняется считывание значений динамических переменных: «PV» - первичная, «SV» - вторичная, «TV» - третичная, «QV» - четверичная переменная, а также значения токового выхода."),
                new HeaderBlock("Журнал статуса"),
                new ParagraphBlock(
                    "При нажатии на кнопку «Читать» выводится информация о состоянии устройства для мониторинга в реальном времени.")
            ]);

    /// <summary>
    /// Last root topic. Like the side panels it is a container whose bullet list names its four
    /// children, supplied in the same order through the children argument. The last two children
    /// have children of their own, which makes the tree three levels deep.
    /// </summary>
    private static HelpTopic MainWindow() =>
        new(
            "Основное окно",
            [
                new ParagraphBlock("Внешний вид основного окна программы представлен на рисунке ниже."),
                new ImageBlock(
                    "help_main_window.png",
                    "Внешний вид основного окна программы"),
                new ParagraphBlock("Основное окно программы включает следующие вкладки:"),
                new BulletListBlock(
                    "",
                    new[]
                    {
                        "Подключение;",
                        "Базовые настройки;",
                        "Дополнительные настройки;",
                        "Диагностика."
                    })
            ],
            [
                ConnectionTab(),
                BasicSettingsTab(),
                AdvancedSettingsTab(),
                DiagnosticsTab()
            ]);

    /// <summary>
    /// Leaf with no headers: a single bullet list walks the controls top to bottom. It includes the
    /// HART short address range 0 to 15 with default 0, and the scan option that polls every short
    /// address starting with the selected one.
    /// </summary>
    private static HelpTopic ConnectionTab() =>
        new(
            "Подключение",
            [
                new ParagraphBlock("Внешний вид вкладки «Подключение» представлен на рисунке ниже."),
                new ImageBlock(
                    "help_connection.png",
                    "Внешний вид вкладки «Подключение»"),
                new BulletListBlock(
                    "",
                    new[]
                    {
                        "«COM-порт» - выбор номера COM-порта/виртуального COM-порта, к которому подключен HART модем/USB-HART модем для связи с устройством;",
                        "Кнопка «Обновить» - отображение всех доступных COM-портов/виртуальных COM-портов;",
                        "Кнопка «Подключить» - подключение к устройству;",
                        "«Адрес HART» - выбор адреса устройства от 0 до 15. По умолчанию - 0;",
                        "«Перебор адресов 0-15» - при подключении опрашивает все короткие адреса (сначала выбранный);",
                        "Кнопка «Читать» - считывание «Адреса HART» устройства (при активном подключении);",
                        "Кнопка «Записать» - запись «Адреса HART» устройства (при активном подключении)."
                    })
            ]);

    /// <summary>
    /// Longest leaf, with four parameter groups, each a HeaderBlock followed by a list; the probe
    /// group adds a paragraph before its list. It covers unit choices and mounting geometry, where
    /// the nozzle fields apply only to the nozzle mount type and the pipe diameter only to the pipe
    /// type. It also lists fifteen probe types, and gives the primary variable with its
    /// current-output mapping of 0 % to 4 mA and 100 % to 20 mA, damping default 10, and an error
    /// current of 22 mA or 3.6 mA.
    /// </summary>
    private static HelpTopic BasicSettingsTab() =>
        new(
            "Базовые настройки",
            [
                new ParagraphBlock("Внешний вид вкладки «Базовые настройки» представлен на рисунке ниже."),
                new ImageBlock(
                    "help_basic_settings.png",
                    "Внешний вид вкладки «Базовые настройки»"),
                new ParagraphBlock("Вкладка «Базовые настройки» включает следующие группы параметров:"),
                new BulletListBlock(
                    "",
                    new[]
                    {
                        "Выбор единиц измерения;",
                        "Условия механического монтажа;",
                        "Волновод;",
                        "Измеряемый параметр и токовый выход."
                    }),
                new HeaderBlock("Выбор единиц измерения"),
                new BulletListBlock(
                    "",
                    new[]
                    {
                        "«Ед. измерения дистанции» - метр, сантиметр, миллиметр, фут, дюйм;",
                        "«Ед. измерения объёма» - кубический метр, литр, галлон США, галлон, баррель, кубический ярд, кубический фут, кубический дюйм;",
                        "«Ед. измерения температуры» - градусы Цельсия и Фаренгейта;",
                        "Кнопка «Читать» - чтение единиц измерения из памяти устройства;",
                        "Кнопка «Записать» - запись единиц измерения в память устройства."
                    }),
                new HeaderBlock("Условия механического монтажа"),
                new BulletListBlock(
                    "",
                    new[]
                    {
                        "«Высота ёмкости (H)» - расстояние от верхней опорной точки до дна ёмкости;",
                        "«Длина волновода (SL)» - расстояние от верхней опорной точки до окончания волновода;",
                        "«Блок-дистанция (BD)» - расстояние, в пределах которого устройство не проводит измерения. По умолчанию - 0;",
                        "«Тип монтажа» - тип крепления: «---», «Труба», «Патрубок», «Кронштейн»;",
                        "«Высота патрубка (N)» - активируется при типе монтажа «Патрубок»;",
                        "«Внутренний диаметр патрубка (ND)» - активируется при типе монтажа «Патрубок»;",
                        "«Внутр. диаметр усп. трубы/колонки (PD)» - активируется при типе монтажа «Труба»."
                    }),
                new HeaderBlock("Волновод"),
                new ParagraphBlock("Параметр «Тип волновода» позволяет выбрать тип волновода в выпадающем окне:"),
                new BulletListBlock(
                    "",
                    new[]
                    {
                        "Двойной стержень;",
                        "Двойной гибкий трос;",
                        "Коаксиальный волновод;",
                        "Моностержень 8 мм;",
                        "Гибкий трос;",
                        "Коаксиальный HTHP;",
                        "Коаксиальный HP;",
                        "Моностержень HTHP;",
                        "Гибкий трос HTHP;",
                        "Моностержень PTFE;",
                        "Гибкий трос PTFE;",
                        "Моностержень HP;",
                        "Гибкий трос HP;",
                        "Моностержень 13 мм;",
                        "Пользовательский."
                    }),
                new HeaderBlock("Измеряемый параметр и токовый выход"),
                new BulletListBlock(
                    "",
                    new[]
                    {
                        "«Измеряемый параметр (PV)» - тип первичной переменной: «Уровень», «Дистанция», «Объём», «Дистанция раздела фаз», «Уровень раздела фаз»;",
                        "«100 % диапазона измерения» - максимальное значение уровня (соответствует 20 мА);",
                        "«0 % диапазона измерения» - минимальное значение уровня (соответствует 4 мА);",
                        "«Время демпфирования» - время усреднения сигнала. По умолчанию - 10;",
                        "«Ток ошибки» - уровень токового выхода при неисправности: 22 мА или 3,6 мА (NAMUR NE43)."
                    })
            ]);

    /// <summary>
    /// Container under the main window with three children: application, volume table and display.
    /// Its bullet list and the children argument name them in the same order, so the intro text
    /// matches the tree below it.
    /// </summary>
    private static HelpTopic AdvancedSettingsTab() =>
        new(
            "Дополнительные настройки",
            [
                new ParagraphBlock("Вкладка «Дополнительные настройки» включает следующие подвкладки:"),
                new BulletListBlock(
                    "",
                    new[]
                    {
                        "Применение;",
                        "Таблица объёма;",
                        "Дисплей."
                    })
            ],
            [
                ApplicationSubTab(),
                VolumeTableSubTab(),
                DisplaySubTab()
            ]);

    /// <summary>
    /// Leaf with four groups. The measurement-mode bullet is one concatenated string whose \n and
    /// two-space indents nest the three modes under it. It notes that the upper-medium permittivity
    /// matters in the level plus interface mode, that gas permittivity is normally 1.0, and that
    /// the upper-layer thickness field is enabled only in that mode. The last list puts several
    /// selectable SV, TV and QV types on each line rather than one per item.
    /// </summary>
    private static HelpTopic ApplicationSubTab() =>
        new(
            "Применение",
            [
                new ParagraphBlock("Внешний вид подвкладки «Применение» представлен на рисунке ниже."),
                new ImageBlock(
                    "help_application.png",
                    "Внешний вид подвкладки «Применение»"),
                new ParagraphBlock("Подвкладка «Применение» включает следующие группы параметров:"),
                new BulletListBlock(
                    "",
                    new[]
                    {
                        "Технологическая позиция;",
                        "Режим работы уровнемера;",
                        "Адрес устройства;",
                        "Динамические переменные."
                    }),
                new HeaderBlock("Технологическая позиция"),
                new ParagraphBlock("«Тех. позиция» - уникальный буквенно-цифровой идентификатор устройства."),
                new HeaderBlock("Режим работы уровнемера"),
                new BulletListBlock(
                    "",
                    new[]
                    {
                        "«Режим измерения» - алгоритм обработки сигнала:\n" +
                        "  «Уровень» - измерение уровня среды;\n" +
                        "  «Уровень по оконч. волновода» - измерение уровня нижней среды при полном погружении;\n" +
                        "  «Уровень + раздел фаз» - измерение уровня верхней среды и уровня раздела фаз двух жидких сред;",
                        "«Отн. диэл. проницаемость верх. среды» - скорость прохождения сигнала через верхний продукт. Важен в режиме «Уровень + раздел фаз»;",
                        "«Отн. диэл. проницаемость газа» - влияние газовой среды над продуктом. В обычных условиях равен 1,0;",
                        "«Макс. толщина слоя верхн. жидкости» - активируется только в режиме «Уровень + раздел фаз»."
                    }),
                new HeaderBlock("Адрес устройства"),
                new ParagraphBlock("«Адрес HART» - адрес устройства от 0 до 15. По умолчанию - 0."),
                new HeaderBlock("Динамические переменные"),
                new ParagraphBlock("Параметры «Вторичная (SV)», «Третичная (TV)» и «Четверичная (QV)» позволяют выбрать тип соответствующей динамической переменной:"),
                new BulletListBlock(
                    "",
                    new[]
                    {
                        "«Уровень», «Дистанция», «Объём», «Температура электроники»;",
                        "«Дистанция раздела фаз», «Уровень раздела фаз»;",
                        "«Амплитуда пика ОИ», «Амплитуда пика ПС», «Амплитуда пика ПРС»;",
                        "«Слой верхнего продукта», «Контроль работоспособности»;",
                        "«Качество сигнала», «Соотношение сигнал/шум», «Не определено»."
                    })
            ]);

    /// <summary>
    /// Leaf listing five standard tank shapes with the dimensions each needs; the sphere needs only
    /// the diameter. A closing paragraph covers the custom lookup table of 2 to 10 level and volume
    /// points, used when no standard shape fits.
    /// </summary>
    private static HelpTopic VolumeTableSubTab() =>
        new(
            "Таблица объёма",
            [
                new ParagraphBlock("Внешний вид подвкладки «Таблица объёма» представлен на рисунке ниже."),
                new ImageBlock(
                    "help_volume_table.png",
                    "Внешний вид подвкладки «Таблица объёма»"),
                new ParagraphBlock("Параметр «Тип резервуара» позволяет выбрать одну из стандартных форм ёмкости:"),
                new BulletListBlock(
                    "",
                    new[]
                    {
                        "«Вертикальный цилиндр» - параметры: «Высота резервуара», «Диаметр резервуара»;",
                        "«Горизонтальный цилиндр» - параметры: «Высота резервуара», «Диаметр резервуара»;",
                        "«Вертикальная цистерна» - параметры: «Высота резервуара», «Диаметр резервуара»;",
                        "«Сфера» - параметр: «Диаметр резервуара»;",
                        "«Лоток Паршаля» - параметры: «Высота резервуара», «Диаметр резервуара»."
                    }),
                new ParagraphBlock("Если ни одна из стандартных форм не подходит, необходимо выбрать «Таблица соответствия» и задать параметры: «Размер таблицы» (от 2 до 10 точек), «Уровень» и «Объём» для каждой точки.")
            ]);

    /// <summary>
    /// Smallest leaf: a screenshot and one paragraph. It says the device display can show up to 14
    /// measured values chosen by check boxes, with write storing the selection and read fetching
    /// the stored one.
    /// </summary>
    private static HelpTopic DisplaySubTab() =>
        new(
            "Дисплей",
            [
                new ParagraphBlock("Внешний вид подвкладки «Дисплей» представлен на рисунке ниже."),
                new ImageBlock(
                    "help_display.png",
                    "Внешний вид подвкладки «Дисплей»"),
                new ParagraphBlock(
                    "Дисплей устройства может отображать до 14 различных измеряемых параметров. Для выбора одного или нескольких параметров необходимо установить галочку в чек-боксе рядом с измеряемым параметром и нажать кнопку «Записать». При нажатии на кнопку «Читать» выполняется чтение ранее записанного значения из памяти устройства.")
            ]);

    /// <summary>
    /// Container under the main window whose children (echogram, monitor and trend) follow the
    /// order of its list. The graphics buttons described in the left side panel topic point to the
    /// echogram and trend sub-tabs covered here.
    /// </summary>
    private static HelpTopic DiagnosticsTab() =>
        new(
            "Диагностика",
            [
                new ParagraphBlock("Вкладка «Диагностика» включает следующие подвкладки:"),
                new BulletListBlock(
                    "",
                    new[]
                    {
                        "Эхограмма;",
                        "Монитор;",
                        "Тренд."
                    })
            ],
            [
                EchogramSubTab(),
                MonitorSubTab(),
                TrendSubTab()
            ]);

    /// <summary>
    /// Leaf describing the echogram view in three headed groups. The first is reading the echogram
    /// and saving it as jpg. The second is the four detection thresholds T1 to T4 with write and
    /// reset. The third is the three marked peaks P1 to P3, where P3 is either the interface
    /// reflection or the probe-end reflection.
    /// </summary>
    private static HelpTopic EchogramSubTab() =>
        new(
            "Эхограмма",
            [
                new ParagraphBlock("Внешний вид подвкладки «Эхограмма» представлен на рисунке ниже."),
                new ImageBlock(
                    "help_echogram.png",
                    "Внешний вид подвкладки «Эхограмма»"),
                new ParagraphBlock(
                    "Функция построения эхограммы позволяет отобразить распространение электромагнитного сигнала вдоль волновода, и отобразить все отраженные сигналы по длине волновода, включая сигналы помех. Также имеется возможность чтения/записи пороговых значений для уверенного детектирования сигналов."),
                new ParagraphBlock("Подвкладка «Эхограмма» включает следующие группы параметров:"),
                new HeaderBlock("Эхограмма"),
                new BulletListBlock(
                    "",
                    new[]
                    {
                        "Кнопка «Читать» - построение эхограммы;",
                        "Кнопка «Сохранить» - сохранение эхограммы в файл в формате «jpg»."
                    }),
                new HeaderBlock("Настройка порогов"),
                new BulletListBlock(
                    "",
                    new[]
                    {
                        "«Т1» - пороговое значение для опорного импульса;",
                        "«Т2» - пороговое значение для отраженного сигнала от поверхности среды;",
                        "«Т3» - пороговое значение для отраженного сигнала от раздела фаз двух сред;",
                        "«Т4» - пороговое значение для отраженного сигнала окончания волновода;",
                        "Кнопка «Записать» - запись новых пороговых значений;",
                        "Кнопка «Сброс» - сброс пороговых значений."
                    }),
                new HeaderBlock("Окно построения эхограммы"),
                new BulletListBlock(
                    "",
                    new[]
                    {
                        "«Р1» - сигнал опорного импульса;",
                        "«Р2» - отраженный сигнал от поверхности продукта;",
                        "«Р3» - отраженный сигнал от раздела фаз или отраженный сигнал окончания волновода;",
                        "Легенда под эхограммой отображает наименование и формат линий пороговых значений."
                    })
            ]);

    /// <summary>
    /// Leaf with the list of values that can be logged, followed by one \n-separated paragraph on
    /// the workflow. The user ticks values, sets the interval between cycles and the number of
    /// records kept in the window, then presses Start, with Stop and Reset as separate buttons.
    /// </summary>
    private static HelpTopic MonitorSubTab() =>
        new(
            "Монитор",
            [
                new ParagraphBlock("Внешний вид подвкладки «Монитор» представлен на рисунке ниже."),
                new ImageBlock(
                    "help_monitor.png",
                    "Внешний вид подвкладки «Монитор»"),
                new ParagraphBlock("В подвкладке «Монитор» можно регистрировать следующие значения параметров:"),
                new BulletListBlock(
                    "",
                    new[]
                    {
                        "«Уровень», «Дистанция», «Объём», «Температура электроники»;",
                        "«Дистанция раздела фаз», «Уровень раздела фаз»;",
                        "«Амплитуда ОИ», «Амплитуда ПС», «Амплитуда ПРФ»;",
                        "«Слой верхнего продукта», «Контроль работоспособности»;",
                        "«Качество сигнала», «Соотношение сигнал/шум»."
                    }),
                new ParagraphBlock(
                    "Для вывода параметров: установить галочку в чек-боксе рядом с измеряемым параметром, задать «Интервал» (время между циклами) и «Записей» (количество значений в окне), затем нажать «Старт».\n" +
                    "Кнопка «Стоп» - остановка отображения.\n" +
                    "Кнопка «Сброс» - очистка окна «Монитор».")
            ]);

    /// <summary>
    /// Leaf in which two chosen parameters are recorded. Start also asks for a csv file to save to.
    /// The last line states that level and distance use the same averaging check box as the monitor
    /// sub-tab, so the plot and the csv receive identical values.
    /// </summary>
    private static HelpTopic TrendSubTab() =>
        new(
            "Тренд",
            [
                new ParagraphBlock("Внешний вид подвкладки «Тренд» представлен на рисунке ниже."),
                new ImageBlock(
                    "help_trend.png",
                    "Внешний вид подвкладки «Тренд»"),
                new ParagraphBlock("В подвкладке «Тренд» регистрируются два параметра устройства («Параметр 1» и «Параметр 2»):"),
                new BulletListBlock(
                    "",
                    new[]
                    {
                        "«Уровень», «Дистанция», «Объём», «Температура электроники»;",
                        "«Дистанция раздела фаз», «Уровень раздела фаз»;",
                        "«Амплитуда ОИ», «Амплитуда ПС», «Амплитуда ПРФ»;",
                        "«Слой верхнего продукта», «Контроль работоспособности»;",
                        "«Качество сигнала», «Соотношение сигнал/шум», «Не определено»."
                    }),
                new ParagraphBlock(
                    "Задать «Интервал» (время между циклами), нажать «Старт» и выбрать имя и место файла для сохранения тренда с расширением «csv».\n" +
                    "Кнопка «Пауза» - приостановка обновления значений.\n" +
                    "Кнопка «Стоп» - остановка отображения.\n" +
                    "Кнопка «Очистить» - очистка окна «Тренд».\n" +
                    "Уровень и дистанция сглаживаются той же галкой усреднения, что на вкладке «Монитор»: на график и в csv пишутся одинаковые значения.")
            ]);
}
