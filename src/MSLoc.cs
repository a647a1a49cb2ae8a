/*
 * Turns text keys into display strings for the language Valheim has selected, and can fill
 * placeholders with arguments. T reads the language name from the game's Localization through
 * reflection and normalizes it. It then tries several sources in a fixed order: tutorial and
 * hammer texts, the positional Remote arrays, the TryExtra tables, and the core table L built by
 * D. A key that none of them holds falls back to the English table En, or to the key itself. F
 * wraps T in string.Format. Every table in the class compares both language names and keys without
 * regard to case.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;

namespace MagicStorageValheim
{
    /// <summary>
    /// Holds static tables and lookup methods only. The tables are filled by their initializers and
    /// nothing in the class writes to them afterwards, so a lookup leaves no state behind for the
    /// next one.
    /// </summary>
    internal static class MSLoc
    {
        /// <summary>
        /// Maps its arguments by position onto a fixed list of keys, so the values at each call
        /// site must follow the order of the keys array. With too few values the later keys are
        /// simply absent, and T falls through to English for them. Values past the end of the key
        /// list are dropped. For example, D("A", "B") yields only magic_storage = "A" and
        /// storage_core = "B".
        /// </summary>
        static Dictionary<string, string> D(params string[] v)
        {
            // This order fixes the meaning of each positional value passed to D. The fourth value
            // is the remote's name, and the twelfth and thirteenth are the range toggle labels. No
            // description, help or format keys are listed, so D can never supply them, and those
            // keys need another source or stay English.
            var keys = new[] { "magic_storage", "storage_core", "storage_unit", "wireless_remote", "open_magic_storage", "storage", "crafting", "deposit_all", "craft", "reset_ui", "close", "range_on", "range_off", "inventory_full" };
            // Each table built here gets its own case-insensitive comparer, matching the other
            // tables T consults. A lookup such as "CRAFT" therefore finds the "craft" entry.
            var d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // The loop stops at the shorter of the two arrays, so a short or long argument list
            // never indexes past either end. Assigning through the indexer instead of Add means a
            // repeated key would keep the later value rather than throw.
            for (int i = 0; i < keys.Length && i < v.Length; i++) d[keys[i]] = v[i];
            // A new dictionary is returned on each call, so every language in L owns a separate
            // table.
            return d;
        }
        /// <summary>
        /// English source text, and the value T falls back to on a miss. It is the only table shown
        /// that holds keys such as storage_core_desc, inventory_full_or_unavailable,
        /// magic_storage_full, stored_items, repaired_items, crafting_help, crafting_footer and the
        /// requires_station lines. Those keys therefore come out in English whatever language is
        /// selected. Several entries carry numbered placeholders that F fills in order;
        /// network_line, for instance, uses four arguments, {0} to {3}.
        /// </summary>
        static readonly Dictionary<string, string> En = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["magic_storage"] = "Magic Storage",
            ["storage_core"] = "Storage Core",
            ["storage_core_desc"] = "A magical heart that links nearby Storage Units.",
            ["storage_unit"] = "Storage Unit",
            ["storage_unit_desc"] = "Adds storage space to a nearby Storage Core.",
            ["wireless_remote"] = "Wireless Storage Remote",
            ["wireless_remote_desc"] = "Use: open linked Magic Storage. Shift + Use while looking at a Storage Core: link/relink. Ctrl + Use: consume the next boss trophy to increase wireless range.",
            ["open_magic_storage"] = "Open Magic Storage",
            ["storage"] = "Storage",
            ["crafting"] = "Crafting",
            ["deposit_all"] = "Deposit All",
            ["craft"] = "Craft",
            ["reset_ui"] = "Reset UI",
            ["close"] = "Close",
            ["range_on"] = "Range ON",
            ["range_off"] = "Range OFF",
            ["inventory_full"] = "Inventory full",
            ["inventory_full_or_unavailable"] = "Inventory full or item unavailable.",
            ["magic_storage_full"] = "Magic Storage is full",
            ["network_line"] = "Network: {0} containers   |   Capacity: {1}/{2} slots   |   Core Range: {3}m",
            ["stored_items"] = "Stored {0} item(s)",
            ["repaired_items"] = "Repaired {0} deposited item(s)",
            ["storage_help"] = "Storage  •  Click to withdraw one  •  Drop a Valheim cursor-held item onto the storage area to deposit it.",
            ["crafting_help"] = "Crafting  •  Uses materials directly from connected Magic Storage  •  Nearby station + level requirements still apply.",
            ["crafting_footer"] = "Crafted items go to your inventory. Range remains visible after closing when toggled ON.",
            ["repair_on"] = "Repair on deposit: ON (station + level required)",
            ["repair_off"] = "Repair on deposit: OFF",
            ["item_details"] = "Item Details",
            ["hover_item_help"] = "Hover over an item to see its Valheim tooltip, weight and stored amount.",
            ["weight"] = "Weight",
            ["stored"] = "Stored",
            ["slots"] = "{0} slots",
            ["maximum_storage_tier"] = "Maximum storage tier",
            ["upgrade_to"] = "Upgrade to {0}",
            ["already_max_tier"] = "Storage Unit is already maximum tier: {0} ({1} slots)",
            ["upgraded_to"] = "Storage Unit upgraded to {0}: {1} slots",
            ["requires_station"] = "Requires {0} level {1}",
            ["requires_station_nearby"] = "Requires {0} level {1} (nearby: {2})",
            ["repaired_at"] = "Repaired at {0} level {1}",
            ["wireless_tier"] = "Wireless Tier",
            ["range"] = "Range",
            ["core"] = "Core",
            ["linked"] = "Linked",
            ["unlinked"] = "Unlinked",
            ["remote_use"] = "Use: open linked storage",
            ["remote_shift_use"] = "Shift + Use: link/relink to looked-at Core",
            ["remote_ctrl_use"] = "Ctrl + Use: apply next boss trophy",
            ["next"] = "Next",
            ["maximum_tier_global"] = "Maximum tier: global/unlimited range",
            ["unlimited"] = "Unlimited",
            ["tier_base"] = "Base",
            ["magic_storage_hammer"] = "Magic Storage Hammer",
            ["magic_storage_hammer_desc"] = "A storage-linked building hammer. While a linked Wireless Storage Remote is in your inventory, selected build pieces can use materials from that Magic Storage network.",
            ["tutorial_button"] = "Tutorial",
            ["tutorial_title"] = "Spoiler-Free Tutorial",
            ["tutorial_window_title"] = "Magic Storage — Spoiler-Free Tutorial"
        };
        /// <summary>
        /// Core per-language table, keyed by the normalized language name, with each inner table
        /// built by D from positional values. There is no English entry, so an English lookup
        /// misses here and ends on En. The Abenaki entry is an empty table: the language is found
        /// but no key is. Every key for Abenaki therefore resolves to the English fallback unless
        /// an earlier source in T supplies it.
        /// </summary>
        static readonly Dictionary<string, Dictionary<string, string>> L = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase)
        {
            ["Swedish"] = D("Magic Storage", "Lagringskärna", "Lagringsenhet", "Trådlös lagringsfjärr", "Öppna Magic Storage", "Lagring", "Tillverkning", "Lagra allt", "Tillverka", "Återställ UI", "Stäng", "Räckvidd PÅ", "Räckvidd AV", "Inventariet är fullt"),
            ["French"] = D("Magic Storage", "Cœur de stockage", "Unité de stockage", "Télécommande de stockage sans fil", "Ouvrir Magic Storage", "Stockage", "Fabrication", "Tout déposer", "Fabriquer", "Réinitialiser l’interface", "Fermer", "Portée ACTIVÉE", "Portée DÉSACTIVÉE", "Inventaire plein"),
            ["Italian"] = D("Magic Storage", "Nucleo di stoccaggio", "Unità di stoccaggio", "Telecomando di stoccaggio wireless", "Apri Magic Storage", "Deposito", "Creazione", "Deposita tutto", "Crea", "Reimposta UI", "Chiudi", "Raggio ATTIVO", "Raggio DISATTIVO", "Inventario pieno"),
            ["German"] = D("Magic Storage", "Lagerkern", "Lagereinheit", "Drahtlose Lagerfernbedienung", "Magic Storage öffnen", "Lager", "Herstellung", "Alles einlagern", "Herstellen", "UI zurücksetzen", "Schließen", "Reichweite AN", "Reichweite AUS", "Inventar voll"),
            ["Spanish"] = D("Magic Storage", "Núcleo de almacenamiento", "Unidad de almacenamiento", "Mando de almacenamiento inalámbrico", "Abrir Magic Storage", "Almacenamiento", "Fabricación", "Depositar todo", "Fabricar", "Restablecer interfaz", "Cerrar", "Alcance ACTIVADO", "Alcance DESACTIVADO", "Inventario lleno"),
            ["Russian"] = D("Magic Storage", "Ядро хранилища", "Модуль хранилища", "Беспроводной пульт хранилища", "Открыть Magic Storage", "Хранилище", "Создание", "Сложить всё", "Создать", "Сбросить интерфейс", "Закрыть", "Радиус ВКЛ", "Радиус ВЫКЛ", "Инвентарь заполнен"),
            ["Romanian"] = D("Magic Storage", "Nucleu de stocare", "Unitate de stocare", "Telecomandă de stocare fără fir", "Deschide Magic Storage", "Stocare", "Meșteșugărit", "Depune tot", "Creează", "Resetează interfața", "Închide", "Rază PORNITĂ", "Rază OPRITĂ", "Inventar plin"),
            ["Bulgarian"] = D("Magic Storage", "Ядро за съхранение", "Модул за съхранение", "Безжично дистанционно за съхранение", "Отвори Magic Storage", "Съхранение", "Изработка", "Прибери всичко", "Изработи", "Нулирай интерфейса", "Затвори", "Обхват ВКЛ", "Обхват ИЗКЛ", "Инвентарът е пълен"),
            ["Macedonian"] = D("Magic Storage", "Јадро за складирање", "Единица за складирање", "Безжичен далечински управувач", "Отвори Magic Storage", "Складирање", "Изработка", "Складирај сè", "Изработи", "Ресетирај интерфејс", "Затвори", "Опсег ВКЛ", "Опсег ИСКЛ", "Инвентарот е полн"),
            ["Finnish"] = D("Magic Storage", "Varastoydin", "Varastoyksikkö", "Langaton varastokaukosäädin", "Avaa Magic Storage", "Varasto", "Valmistus", "Talleta kaikki", "Valmista", "Palauta käyttöliittymä", "Sulje", "Kantama PÄÄLLÄ", "Kantama POIS", "Tavaratila täynnä"),
            ["Danish"] = D("Magic Storage", "Lagerkerne", "Lagerenhed", "Trådløs lagerfjernbetjening", "Åbn Magic Storage", "Lager", "Fremstilling", "Gem alt", "Fremstil", "Nulstil UI", "Luk", "Rækkevidde TIL", "Rækkevidde FRA", "Inventar fuldt"),
            ["Norwegian"] = D("Magic Storage", "Lagringskjerne", "Lagringsenhet", "Trådløs lagringsfjernkontroll", "Åpne Magic Storage", "Lagring", "Håndverk", "Lagre alt", "Lag", "Tilbakestill UI", "Lukk", "Rekkevidde PÅ", "Rekkevidde AV", "Inventaret er fullt"),
            ["Icelandic"] = D("Magic Storage", "Geymslukjarni", "Geymslueining", "Þráðlaus geymslufjarstýring", "Opna Magic Storage", "Geymsla", "Smíði", "Geyma allt", "Smíða", "Endurstilla viðmót", "Loka", "Drægni KVEIKT", "Drægni SLÖKKT", "Birgðir fullar"),
            ["Turkish"] = D("Magic Storage", "Depolama Çekirdeği", "Depolama Birimi", "Kablosuz Depolama Kumandası", "Magic Storage'ı Aç", "Depolama", "Üretim", "Tümünü Depola", "Üret", "Arayüzü Sıfırla", "Kapat", "Menzil AÇIK", "Menzil KAPALI", "Envanter dolu"),
            ["Lithuanian"] = D("Magic Storage", "Saugyklos branduolys", "Saugyklos blokas", "Belaidis saugyklos pultas", "Atidaryti Magic Storage", "Saugykla", "Gamyba", "Sudėti viską", "Gaminti", "Atkurti sąsają", "Uždaryti", "Diapazonas ĮJUNGTAS", "Diapazonas IŠJUNGTAS", "Inventorius pilnas"),
            ["Czech"] = D("Magic Storage", "Jádro úložiště", "Úložná jednotka", "Bezdrátové ovládání úložiště", "Otevřít Magic Storage", "Úložiště", "Výroba", "Uložit vše", "Vyrobit", "Obnovit UI", "Zavřít", "Dosah ZAP", "Dosah VYP", "Inventář je plný"),
            ["Hungarian"] = D("Magic Storage", "Tárolómag", "Tárolóegység", "Vezeték nélküli tároló távirányító", "Magic Storage megnyitása", "Tárolás", "Készítés", "Mindent betárol", "Készít", "Felület visszaállítása", "Bezárás", "Hatótáv BE", "Hatótáv KI", "A tárhely megtelt"),
            ["Slovak"] = D("Magic Storage", "Jadro úložiska", "Úložná jednotka", "Bezdrôtové ovládanie úložiska", "Otvoriť Magic Storage", "Úložisko", "Výroba", "Uložiť všetko", "Vyrobiť", "Obnoviť UI", "Zavrieť", "Dosah ZAP", "Dosah VYP", "Inventár je plný"),
            ["Polish"] = D("Magic Storage", "Rdzeń magazynu", "Jednostka magazynowa", "Bezprzewodowy pilot magazynu", "Otwórz Magic Storage", "Magazyn", "Wytwarzanie", "Zdeponuj wszystko", "Wytwórz", "Resetuj interfejs", "Zamknij", "Zasięg WŁ", "Zasięg WYŁ", "Ekwipunek pełny"),
            ["Dutch"] = D("Magic Storage", "Opslagkern", "Opslageenheid", "Draadloze opslagafstandsbediening", "Magic Storage openen", "Opslag", "Maken", "Alles opslaan", "Maken", "UI resetten", "Sluiten", "Bereik AAN", "Bereik UIT", "Inventaris vol"),
            ["Portuguese"] = D("Magic Storage", "Núcleo de armazenamento", "Unidade de armazenamento", "Comando de armazenamento sem fios", "Abrir Magic Storage", "Armazenamento", "Fabrico", "Depositar tudo", "Fabricar", "Repor interface", "Fechar", "Alcance LIGADO", "Alcance DESLIGADO", "Inventário cheio"),
            ["Portuguese_Brazilian"] = D("Magic Storage", "Núcleo de armazenamento", "Unidade de armazenamento", "Controle de armazenamento sem fio", "Abrir Magic Storage", "Armazenamento", "Criação", "Depositar tudo", "Criar", "Redefinir interface", "Fechar", "Alcance LIGADO", "Alcance DESLIGADO", "Inventário cheio"),
            ["Chinese"] = D("Magic Storage", "存储核心", "存储单元", "无线存储遥控器", "打开 Magic Storage", "存储", "制作", "全部存入", "制作", "重置界面", "关闭", "范围 开", "范围 关", "背包已满"),
            ["Chinese_Traditional"] = D("Magic Storage", "儲存核心", "儲存單元", "無線儲存遙控器", "開啟 Magic Storage", "儲存", "製作", "全部存入", "製作", "重設介面", "關閉", "範圍 開", "範圍 關", "背包已滿"),
            ["Japanese"] = D("Magic Storage", "ストレージコア", "ストレージユニット", "ワイヤレスストレージリモート", "Magic Storageを開く", "ストレージ", "クラフト", "すべて預ける", "作成", "UIをリセット", "閉じる", "範囲 ON", "範囲 OFF", "インベントリがいっぱいです"),
            ["Korean"] = D("Magic Storage", "저장 코어", "저장 유닛", "무선 저장 리모컨", "Magic Storage 열기", "저장", "제작", "모두 보관", "제작", "UI 초기화", "닫기", "범위 켜짐", "범위 꺼짐", "인벤토리가 가득 찼습니다"),
            ["Hindi"] = D("Magic Storage", "भंडारण कोर", "भंडारण इकाई", "वायरलेस भंडारण रिमोट", "Magic Storage खोलें", "भंडारण", "निर्माण", "सब जमा करें", "बनाएँ", "UI रीसेट करें", "बंद करें", "सीमा चालू", "सीमा बंद", "इन्वेंटरी भरी है"),
            ["Thai"] = D("Magic Storage", "แกนคลังเก็บของ", "หน่วยเก็บของ", "รีโมตคลังเก็บของไร้สาย", "เปิด Magic Storage", "คลังเก็บของ", "การสร้าง", "ฝากทั้งหมด", "สร้าง", "รีเซ็ต UI", "ปิด", "ระยะ เปิด", "ระยะ ปิด", "ช่องเก็บของเต็ม"),
            ["Croatian"] = D("Magic Storage", "Jezgra spremišta", "Jedinica spremišta", "Bežični daljinski spremišta", "Otvori Magic Storage", "Spremište", "Izrada", "Spremi sve", "Izradi", "Poništi UI", "Zatvori", "Domet UKLJ", "Domet ISKLJ", "Inventar je pun"),
            ["Georgian"] = D("Magic Storage", "საცავის ბირთვი", "საცავის ერთეული", "უსადენო საცავის პულტი", "გახსენი Magic Storage", "საცავი", "დამზადება", "ყველას შენახვა", "დამზადება", "UI-ის აღდგენა", "დახურვა", "რადიუსი ჩართული", "რადიუსი გამორთული", "ინვენტარი სავსეა"),
            ["Greek"] = D("Magic Storage", "Πυρήνας αποθήκευσης", "Μονάδα αποθήκευσης", "Ασύρματο χειριστήριο αποθήκευσης", "Άνοιγμα Magic Storage", "Αποθήκευση", "Κατασκευή", "Αποθήκευση όλων", "Κατασκευή", "Επαναφορά UI", "Κλείσιμο", "Εμβέλεια ΕΝΕΡΓΗ", "Εμβέλεια ΑΝΕΝΕΡΓΗ", "Το απόθεμα είναι γεμάτο"),
            ["Serbian"] = D("Magic Storage", "Језгро складишта", "Јединица складишта", "Бежични даљински складишта", "Отвори Magic Storage", "Складиште", "Израда", "Складишти све", "Изради", "Ресетуј интерфејс", "Затвори", "Домет УКЉ", "Домет ИСКЉ", "Инвентар је пун"),
            ["Ukrainian"] = D("Magic Storage", "Ядро сховища", "Модуль сховища", "Бездротовий пульт сховища", "Відкрити Magic Storage", "Сховище", "Створення", "Скласти все", "Створити", "Скинути інтерфейс", "Закрити", "Радіус УВІМК", "Радіус ВИМК", "Інвентар заповнений"),
            ["Latvian"] = D("Magic Storage", "Krātuves kodols", "Krātuves vienība", "Bezvadu krātuves pults", "Atvērt Magic Storage", "Krātuve", "Izgatavošana", "Noglabāt visu", "Izgatavot", "Atiestatīt UI", "Aizvērt", "Diapazons IESL", "Diapazons IZSL", "Inventārs pilns"),
            ["Abenaki"] = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        };

        /// <summary>
        /// Remote-item texts per language, stored as positional arrays. The element at index i is
        /// the text for the i-th name in TryRemote's keys array, from the long description at index
        /// 0 to the base-tier label at index 12. An entry must keep that order and length for its
        /// texts to land on the right keys. English has no entry, so English lookups skip this
        /// table entirely.
        /// </summary>
        static readonly Dictionary<string,string[]> Remote = new Dictionary<string,string[]>(StringComparer.OrdinalIgnoreCase)
        {
          {"Swedish",new[]{"Använd: öppna länkat Magic Storage. Skift + Använd vid en lagringskärna: länka/omlänka. Ctrl + Använd: förbruka nästa bosstrofé för att öka den trådlösa räckvidden.","Trådlös nivå","Räckvidd","Kärna","Länkad","Ej länkad","Använd: öppna länkat lager","Skift + Använd: länka/omlänka till kärnan du tittar på","Ctrl + Använd: använd nästa bosstrofé","Nästa","Maxnivå: global/obegränsad räckvidd","Obegränsad","Bas"}},
          {"French",new[]{"Utiliser : ouvrir le Magic Storage lié. Maj + Utiliser en regardant un cœur de stockage : lier/re-lier. Ctrl + Utiliser : consommer le prochain trophée de boss pour augmenter la portée sans fil.","Niveau sans fil","Portée","Cœur","Lié","Non lié","Utiliser : ouvrir le stockage lié","Maj + Utiliser : lier/re-lier au cœur visé","Ctrl + Utiliser : appliquer le prochain trophée de boss","Suivant","Niveau maximal : portée globale/illimitée","Illimitée","Base"}},
          {"Italian",new[]{"Usa: apri il Magic Storage collegato. Maiusc + Usa guardando un nucleo: collega/ricollega. Ctrl + Usa: consuma il prossimo trofeo del boss per aumentare la portata wireless.","Livello wireless","Portata","Nucleo","Collegato","Non collegato","Usa: apri il deposito collegato","Maiusc + Usa: collega/ricollega al nucleo osservato","Ctrl + Usa: usa il prossimo trofeo del boss","Prossimo","Livello massimo: portata globale/illimitata","Illimitata","Base"}},
          {"German",new[]{"Benutzen: verbundenes Magic Storage öffnen. Umschalt + Benutzen beim Ansehen eines Lagerkerns: verbinden/neu verbinden. Strg + Benutzen: nächste Bosstrophäe verbrauchen, um die Funkreichweite zu erhöhen.","Funkstufe","Reichweite","Kern","Verbunden","Nicht verbunden","Benutzen: verbundenes Lager öffnen","Umschalt + Benutzen: mit angesehenem Kern verbinden","Strg + Benutzen: nächste Bosstrophäe anwenden","Nächste","Maximalstufe: globale/unbegrenzte Reichweite","Unbegrenzt","Basis"}},
          {"Spanish",new[]{"Usar: abre el Magic Storage vinculado. Mayús + Usar mirando un núcleo: vincular/revincular. Ctrl + Usar: consume el siguiente trofeo de jefe para aumentar el alcance inalámbrico.","Nivel inalámbrico","Alcance","Núcleo","Vinculado","Sin vincular","Usar: abrir almacenamiento vinculado","Mayús + Usar: vincular/revincular al núcleo señalado","Ctrl + Usar: aplicar el siguiente trofeo de jefe","Siguiente","Nivel máximo: alcance global/ilimitado","Ilimitado","Base"}},
          {"Russian",new[]{"Использовать: открыть связанное Magic Storage. Shift + Использовать, глядя на ядро: связать/пересвязать. Ctrl + Использовать: потратить следующий трофей босса для увеличения беспроводного радиуса.","Беспроводной уровень","Радиус","Ядро","Связано","Не связано","Использовать: открыть связанное хранилище","Shift + Использовать: связать с выбранным ядром","Ctrl + Использовать: применить следующий трофей босса","Далее","Максимальный уровень: глобальный/неограниченный радиус","Неограниченно","Базовый"}},
          {"Romanian",new[]{"Folosește: deschide Magic Storage conectat. Shift + Folosește privind un nucleu: conectează/reconectează. Ctrl + Folosește: consumă următorul trofeu de șef pentru a mări raza wireless.","Nivel wireless","Rază","Nucleu","Conectat","Neconectat","Folosește: deschide stocarea conectată","Shift + Folosește: conectează la nucleul privit","Ctrl + Folosește: aplică următorul trofeu de șef","Următorul","Nivel maxim: rază globală/nelimitată","Nelimitată","Bază"}},
          {"Bulgarian",new[]{"Използвай: отвори свързаното Magic Storage. Shift + Използвай към ядро: свържи/свържи отново. Ctrl + Използвай: използвай следващия трофей от бос за по-голям безжичен обхват.","Безжично ниво","Обхват","Ядро","Свързано","Несвързано","Използвай: отвори свързаното хранилище","Shift + Използвай: свържи с посоченото ядро","Ctrl + Използвай: приложи следващия трофей от бос","Следващ","Максимално ниво: глобален/неограничен обхват","Неограничен","Базово"}},
          {"Macedonian",new[]{"Користи: отвори го поврзаниот Magic Storage. Shift + Користи кон јадро: поврзи/поврзи повторно. Ctrl + Користи: употреби го следниот трофеј од бос за поголем безжичен опсег.","Безжично ниво","Опсег","Јадро","Поврзано","Неповрзано","Користи: отвори поврзано складиште","Shift + Користи: поврзи со насоченото јадро","Ctrl + Користи: примени го следниот трофеј од бос","Следно","Максимално ниво: глобален/неограничен опсег","Неограничено","Основно"}},
          {"Finnish",new[]{"Käytä: avaa linkitetty Magic Storage. Shift + Käytä katsoessasi varastoydintä: linkitä uudelleen. Ctrl + Käytä: kuluta seuraava pomopokaali langattoman kantaman kasvattamiseksi.","Langaton taso","Kantama","Ydin","Linkitetty","Ei linkitetty","Käytä: avaa linkitetty varasto","Shift + Käytä: linkitä katsottuun ytimeen","Ctrl + Käytä: käytä seuraava pomopokaali","Seuraava","Enimmäistaso: maailmanlaajuinen/rajaton kantama","Rajaton","Perus"}},
          {"Danish",new[]{"Brug: åbn tilknyttet Magic Storage. Shift + Brug mens du ser på en lagerkerne: tilknyt igen. Ctrl + Brug: brug det næste boss-trofæ for at øge trådløs rækkevidde.","Trådløst niveau","Rækkevidde","Kerne","Tilknyttet","Ikke tilknyttet","Brug: åbn tilknyttet lager","Shift + Brug: tilknyt til den viste kerne","Ctrl + Brug: anvend næste boss-trofæ","Næste","Maksniveau: global/ubegrænset rækkevidde","Ubegrænset","Basis"}},
          {"Norwegian",new[]{"Bruk: åpne koblet Magic Storage. Shift + Bruk mens du ser på en lagringskjerne: koble/omkoble. Ctrl + Bruk: bruk neste bosstrofé for å øke trådløs rekkevidde.","Trådløst nivå","Rekkevidde","Kjerne","Koblet","Ikke koblet","Bruk: åpne koblet lager","Shift + Bruk: koble til kjernen du ser på","Ctrl + Bruk: bruk neste bosstrofé","Neste","Maksnivå: global/ubegrenset rekkevidde","Ubegrenset","Basis"}},
          {"Icelandic",new[]{"Nota: opna tengda Magic Storage. Shift + Nota þegar horft er á geymslukjarna: tengja/endurtengja. Ctrl + Nota: nota næsta yfirmannsbikar til að auka þráðlausa drægni.","Þráðlaust stig","Drægni","Kjarni","Tengt","Ótengt","Nota: opna tengda geymslu","Shift + Nota: tengja við kjarnann sem horft er á","Ctrl + Nota: nota næsta yfirmannsbikar","Næst","Hámarksstig: alþjóðleg/ótakmörkuð drægni","Ótakmörkuð","Grunnur"}},
          {"Turkish",new[]{"Kullan: bağlı Magic Storage'ı aç. Depolama Çekirdeğine bakarken Shift + Kullan: bağla/yeniden bağla. Ctrl + Kullan: kablosuz menzili artırmak için sıradaki boss kupasını tüket.","Kablosuz seviye","Menzil","Çekirdek","Bağlı","Bağlı değil","Kullan: bağlı depoyu aç","Shift + Kullan: bakılan çekirdeğe bağla","Ctrl + Kullan: sıradaki boss kupasını uygula","Sıradaki","Maksimum seviye: küresel/sınırsız menzil","Sınırsız","Temel"}},
          {"Lithuanian",new[]{"Naudoti: atidaryti susietą Magic Storage. Shift + Naudoti žiūrint į branduolį: susieti iš naujo. Ctrl + Naudoti: sunaudoti kitą boso trofėjų belaidžiam diapazonui padidinti.","Belaidis lygis","Diapazonas","Branduolys","Susieta","Nesusieta","Naudoti: atidaryti susietą saugyklą","Shift + Naudoti: susieti su žiūrimu branduoliu","Ctrl + Naudoti: panaudoti kitą boso trofėjų","Kitas","Maksimalus lygis: visuotinis/neribotas diapazonas","Neribotas","Bazinis"}},
          {"Czech",new[]{"Použít: otevřít propojené Magic Storage. Shift + Použít při pohledu na jádro: propojit znovu. Ctrl + Použít: spotřebovat další trofej bosse pro zvýšení bezdrátového dosahu.","Bezdrátová úroveň","Dosah","Jádro","Propojeno","Nepropojeno","Použít: otevřít propojené úložiště","Shift + Použít: propojit s vybraným jádrem","Ctrl + Použít: použít další trofej bosse","Další","Maximální úroveň: globální/neomezený dosah","Neomezený","Základní"}},
          {"Hungarian",new[]{"Használat: a kapcsolt Magic Storage megnyitása. Shift + Használat tárolómagra nézve: kapcsolás/újrakapcsolás. Ctrl + Használat: a következő főnök trófeájának felhasználása a vezeték nélküli hatótáv növeléséhez.","Vezeték nélküli szint","Hatótáv","Mag","Kapcsolva","Nincs kapcsolva","Használat: kapcsolt tároló megnyitása","Shift + Használat: kapcsolás a kijelölt maghoz","Ctrl + Használat: következő főnöktrófea alkalmazása","Következő","Maximális szint: globális/korlátlan hatótáv","Korlátlan","Alap"}},
          {"Slovak",new[]{"Použiť: otvoriť prepojené Magic Storage. Shift + Použiť pri pohľade na jadro: prepojiť znova. Ctrl + Použiť: spotrebovať ďalšiu trofej bossa na zvýšenie bezdrôtového dosahu.","Bezdrôtová úroveň","Dosah","Jadro","Prepojené","Neprepojené","Použiť: otvoriť prepojené úložisko","Shift + Použiť: prepojiť s vybraným jadrom","Ctrl + Použiť: použiť ďalšiu trofej bossa","Ďalšie","Maximálna úroveň: globálny/neobmedzený dosah","Neobmedzený","Základné"}},
          {"Polish",new[]{"Użyj: otwórz połączony Magic Storage. Shift + Użyj, patrząc na rdzeń: połącz/połącz ponownie. Ctrl + Użyj: zużyj następne trofeum bossa, aby zwiększyć zasięg bezprzewodowy.","Poziom bezprzewodowy","Zasięg","Rdzeń","Połączony","Niepołączony","Użyj: otwórz połączony magazyn","Shift + Użyj: połącz z wskazanym rdzeniem","Ctrl + Użyj: zastosuj następne trofeum bossa","Następne","Maksymalny poziom: globalny/nieograniczony zasięg","Nieograniczony","Podstawowy"}},
          {"Dutch",new[]{"Gebruiken: gekoppelde Magic Storage openen. Shift + Gebruiken terwijl je naar een opslagkern kijkt: koppelen/herkoppelen. Ctrl + Gebruiken: gebruik de volgende baastrofee om het draadloze bereik te vergroten.","Draadloos niveau","Bereik","Kern","Gekoppeld","Niet gekoppeld","Gebruiken: gekoppelde opslag openen","Shift + Gebruiken: koppelen aan bekeken kern","Ctrl + Gebruiken: volgende baastrofee toepassen","Volgende","Maximaal niveau: globaal/onbeperkt bereik","Onbeperkt","Basis"}},
          {"Portuguese",new[]{"Usar: abrir o Magic Storage ligado. Shift + Usar ao olhar para um núcleo: ligar/religar. Ctrl + Usar: consumir o próximo troféu de chefe para aumentar o alcance sem fios.","Nível sem fios","Alcance","Núcleo","Ligado","Não ligado","Usar: abrir armazenamento ligado","Shift + Usar: ligar ao núcleo visado","Ctrl + Usar: aplicar o próximo troféu de chefe","Próximo","Nível máximo: alcance global/ilimitado","Ilimitado","Base"}},
          {"Portuguese_Brazilian",new[]{"Usar: abrir o Magic Storage vinculado. Shift + Usar olhando para um núcleo: vincular/revincular. Ctrl + Usar: consumir o próximo troféu de chefe para aumentar o alcance sem fio.","Nível sem fio","Alcance","Núcleo","Vinculado","Não vinculado","Usar: abrir armazenamento vinculado","Shift + Usar: vincular ao núcleo apontado","Ctrl + Usar: aplicar o próximo troféu de chefe","Próximo","Nível máximo: alcance global/ilimitado","Ilimitado","Base"}},
          {"Chinese",new[]{"使用：打开已连接的 Magic Storage。看向存储核心时按 Shift + 使用：连接/重新连接。Ctrl + 使用：消耗下一个首领战利品以增加无线范围。","无线等级","范围","核心","已连接","未连接","使用：打开已连接的存储","Shift + 使用：连接到所看的核心","Ctrl + 使用：使用下一个首领战利品","下一个","最高等级：全局/无限范围","无限","基础"}},
          {"Chinese_Traditional",new[]{"使用：開啟已連結的 Magic Storage。看向儲存核心時按 Shift + 使用：連結/重新連結。Ctrl + 使用：消耗下一個首領戰利品以增加無線範圍。","無線等級","範圍","核心","已連結","未連結","使用：開啟已連結的儲存","Shift + 使用：連結到所看的核心","Ctrl + 使用：使用下一個首領戰利品","下一個","最高等級：全域/無限範圍","無限","基礎"}},
          {"Japanese",new[]{"使用：リンクしたMagic Storageを開く。ストレージコアを見ながらShift + 使用：リンク/再リンク。Ctrl + 使用：次のボストロフィーを消費してワイヤレス範囲を拡大。","ワイヤレス段階","範囲","コア","リンク済み","未リンク","使用：リンクしたストレージを開く","Shift + 使用：見ているコアにリンク","Ctrl + 使用：次のボストロフィーを適用","次","最大段階：全域/無制限範囲","無制限","基本"}},
          {"Korean",new[]{"사용: 연결된 Magic Storage 열기. 저장 코어를 보며 Shift + 사용: 연결/재연결. Ctrl + 사용: 다음 보스 트로피를 소모해 무선 범위를 늘립니다.","무선 단계","범위","코어","연결됨","연결 안 됨","사용: 연결된 저장소 열기","Shift + 사용: 바라보는 코어에 연결","Ctrl + 사용: 다음 보스 트로피 적용","다음","최대 단계: 전역/무제한 범위","무제한","기본"}},
          {"Hindi",new[]{"उपयोग: जुड़े Magic Storage को खोलें। स्टोरेज कोर की ओर देखते हुए Shift + उपयोग: लिंक/रीलिंक करें। Ctrl + उपयोग: वायरलेस सीमा बढ़ाने के लिए अगली बॉस ट्रॉफी खर्च करें।","वायरलेस स्तर","सीमा","कोर","जुड़ा","नहीं जुड़ा","उपयोग: जुड़ा भंडारण खोलें","Shift + उपयोग: देखे जा रहे कोर से लिंक करें","Ctrl + उपयोग: अगली बॉस ट्रॉफी लगाएँ","अगला","अधिकतम स्तर: वैश्विक/असीमित सीमा","असीमित","मूल"}},
          {"Thai",new[]{"ใช้: เปิด Magic Storage ที่เชื่อมไว้ Shift + ใช้ ขณะมองแกนคลัง: เชื่อม/เชื่อมใหม่ Ctrl + ใช้: ใช้ถ้วยรางวัลบอสถัดไปเพื่อเพิ่มระยะไร้สาย","ระดับไร้สาย","ระยะ","แกน","เชื่อมแล้ว","ไม่ได้เชื่อม","ใช้: เปิดคลังที่เชื่อมไว้","Shift + ใช้: เชื่อมกับแกนที่กำลังมอง","Ctrl + ใช้: ใช้ถ้วยรางวัลบอสถัดไป","ถัดไป","ระดับสูงสุด: ระยะทั่วโลก/ไม่จำกัด","ไม่จำกัด","พื้นฐาน"}},
          {"Croatian",new[]{"Koristi: otvori povezani Magic Storage. Shift + Koristi gledajući jezgru: poveži/ponovno poveži. Ctrl + Koristi: potroši sljedeći trofej bossa za povećanje bežičnog dometa.","Bežična razina","Domet","Jezgra","Povezano","Nije povezano","Koristi: otvori povezano spremište","Shift + Koristi: poveži s gledanom jezgrom","Ctrl + Koristi: primijeni sljedeći trofej bossa","Sljedeće","Maksimalna razina: globalni/neograničeni domet","Neograničeno","Osnovno"}},
          {"Georgian",new[]{"გამოყენება: გახსენი დაკავშირებული Magic Storage. Shift + გამოყენება ბირთვზე ყურებისას: დაკავშირება/ხელახლა დაკავშირება. Ctrl + გამოყენება: გამოიყენე შემდეგი ბოსის ტროფი უსადენო რადიუსის გასაზრდელად.","უსადენო დონე","რადიუსი","ბირთვი","დაკავშირებული","დაუკავშირებელი","გამოყენება: გახსენი დაკავშირებული საცავი","Shift + გამოყენება: დაუკავშირე მონიშნულ ბირთვს","Ctrl + გამოყენება: გამოიყენე შემდეგი ბოსის ტროფი","შემდეგი","მაქსიმალური დონე: გლობალური/შეუზღუდავი რადიუსი","შეუზღუდავი","საბაზისო"}},
          {"Greek",new[]{"Χρήση: άνοιγμα συνδεδεμένου Magic Storage. Shift + Χρήση κοιτώντας πυρήνα: σύνδεση/επανασύνδεση. Ctrl + Χρήση: κατανάλωση του επόμενου τροπαίου αρχηγού για αύξηση ασύρματης εμβέλειας.","Ασύρματο επίπεδο","Εμβέλεια","Πυρήνας","Συνδεδεμένο","Μη συνδεδεμένο","Χρήση: άνοιγμα συνδεδεμένης αποθήκης","Shift + Χρήση: σύνδεση με τον πυρήνα που κοιτάτε","Ctrl + Χρήση: εφαρμογή επόμενου τροπαίου αρχηγού","Επόμενο","Μέγιστο επίπεδο: παγκόσμια/απεριόριστη εμβέλεια","Απεριόριστη","Βασικό"}},
          {"Serbian",new[]{"Користи: отвори повезани Magic Storage. Shift + Користи гледајући језгро: повежи/поново повежи. Ctrl + Користи: потроши следећи трофеј боса за повећање бежичног домета.","Бежични ниво","Домет","Језгро","Повезано","Није повезано","Користи: отвори повезано складиште","Shift + Користи: повежи са језгром које гледаш","Ctrl + Користи: примени следећи трофеј боса","Следеће","Максимални ниво: глобални/неограничени домет","Неограничено","Основно"}},
          {"Ukrainian",new[]{"Використати: відкрити пов'язане Magic Storage. Shift + Використати, дивлячись на ядро: пов'язати/перепов'язати. Ctrl + Використати: витратити наступний трофей боса для збільшення бездротового радіуса.","Бездротовий рівень","Радіус","Ядро","Пов'язано","Не пов'язано","Використати: відкрити пов'язане сховище","Shift + Використати: пов'язати з вибраним ядром","Ctrl + Використати: застосувати наступний трофей боса","Далі","Максимальний рівень: глобальний/необмежений радіус","Необмежено","Базовий"}},
          {"Latvian",new[]{"Lietot: atvērt saistīto Magic Storage. Shift + Lietot, skatoties uz krātuves kodolu: saistīt/pārsaistīt. Ctrl + Lietot: patērēt nākamo bosa trofeju, lai palielinātu bezvadu diapazonu.","Bezvadu līmenis","Diapazons","Kodols","Saistīts","Nav saistīts","Lietot: atvērt saistīto krātuvi","Shift + Lietot: saistīt ar skatīto kodolu","Ctrl + Lietot: izmantot nākamo bosa trofeju","Nākamais","Maksimālais līmenis: globāls/neierobežots diapazons","Neierobežots","Pamata"}}
        };

        /// <summary>
        /// Returns the name of the language Valheim currently has selected, or "English" when it
        /// cannot be read. The value is not cached: each read repeats the reflection lookup and the
        /// call. A language change in the game is therefore picked up by the next T call without
        /// any reset step.
        /// </summary>
        internal static string Language
        {
            get
            {
                // The whole read sits in a try block, so any exception thrown while finding or
                // invoking the method yields "English" instead of reaching the caller.
                try
                {
                    // The instance is read once into a local, so the null check and the later
                    // Invoke use the same object.
                    var l = Localization.instance;
                    // With no Localization instance there is nothing to query, so the English name
                    // is returned directly.
                    if (l == null) return "English";
                    // GetSelectedLanguage is found by name at run time through Harmony's
                    // AccessTools. If no such method exists, m is null, and the null-conditional
                    // call on the next line yields null instead of throwing.
                    var m = AccessTools.Method(typeof(Localization), "GetSelectedLanguage");
                    // The as-cast turns a return value that is not a string into null, which the
                    // next line then maps to "English".
                    var s = m?.Invoke(l, null) as string;
                    // An empty name is treated the same as a missing one.
                    return string.IsNullOrEmpty(s) ? "English" : s;
                }
                catch { return "English"; }
            }
        }
        /// <summary>
        /// Maps variant language names onto the names used in L, Remote and TryExtra. The checks
        /// run in order and the first match returns: a Spanish prefix, then any name containing
        /// "Portugu" (split on "Brazil"), then any containing "Traditional", then any containing
        /// "Chinese". Anything else passes through unchanged, including "English". The Traditional
        /// test has to come before the Chinese one, because "Chinese_Traditional" also contains
        /// "Chinese" and would otherwise collapse to the simplified tables.
        /// </summary>
        static string NormalizeLanguage(string lang)
        {
            // A null or empty input maps to "English". No language table holds that name, so T
            // then ends on En.
            if (string.IsNullOrEmpty(lang)) return "English";
            // Only the start of the name is tested. A name beginning with "Spanish" and carrying
            // any suffix resolves to the one Spanish table, while a name with "Spanish" further in
            // passes through unchanged.
            if (lang.StartsWith("Spanish", StringComparison.OrdinalIgnoreCase)) return "Spanish";
            // Worked cases: "Portuguese_Brazilian" contains both "Portugu" and "Brazil", so it
            // returns itself. "Portuguese" lacks "Brazil" and returns "Portuguese". A name
            // containing "Brazil" but not "Portugu" is not caught here and passes through
            // unchanged; T's later Brazil check is what handles it.
            if (lang.IndexOf("Portugu", StringComparison.OrdinalIgnoreCase) >= 0) return lang.IndexOf("Brazil", StringComparison.OrdinalIgnoreCase) >= 0 ? "Portuguese_Brazilian" : "Portuguese";
            // "Traditional" alone is enough here; the name does not also have to mention Chinese.
            if (lang.IndexOf("Traditional", StringComparison.OrdinalIgnoreCase) >= 0) return "Chinese_Traditional";
            if (lang.IndexOf("Chinese", StringComparison.OrdinalIgnoreCase) >= 0) return "Chinese";
            // Each name returned above maps to itself when normalized again. A name that passed
            // through matched none of the tests, so a second pass matches none either. Normalizing
            // twice therefore gives the same result as normalizing once.
            return lang;
        }
        /// <summary>
        /// Looks up one of the thirteen remote-item keys in Remote. The key is found by a linear,
        /// case-insensitive scan of a fixed list, and its position picks the array element, so this
        /// keys array and every array in Remote must stay in step. It returns false, with value
        /// null, when the language has no Remote entry or the key is not in the list.
        /// </summary>
        static bool TryRemote(string lang, string key, out string value)
        {
            // Value is assigned before any return, as C# requires for an out parameter, so every
            // false result leaves it null.
            value=null;
            // Normalizing here lets a raw game language name work as well. For T, its only caller
            // in this class, the name is already normalized, and this call changes nothing.
            lang=NormalizeLanguage(lang);
            string[] r;
            // Languages without an entry, such as English or Abenaki, return false here before any
            // key is compared.
            if(!Remote.TryGetValue(lang,out r))return false;
            // The positions here must match Remote's arrays. For example, "next" is at index 9, so
            // for Swedish the method returns the tenth string, "Nästa".
            var keys=new[]{"wireless_remote_desc","wireless_tier","range","core","linked","unlinked","remote_use","remote_shift_use","remote_ctrl_use","next","maximum_tier_global","unlimited","tier_base"};
            // The loop stops at the first match. A case variant such as "RANGE" still matches
            // "range" and returns r[2], the third string of the language's array.
            for(int i=0;i<keys.Length;i++)if(string.Equals(key,keys[i],StringComparison.OrdinalIgnoreCase)){value=r[i];return true;}
            return false;
        }
        /// <summary>
        /// Extra per-language texts: the network line, item details, repair toggles, help, weight
        /// and stored, plus additional French entries. The language is matched as given, so callers
        /// pass the normalized name. This runs after TryRemote, so the French remote keys here are
        /// reached only if Remote has no French entry. The French hammer and tutorial keys are
        /// reached only when the MSTutorialAndHammerLoc branch in T does not return them.
        /// </summary>
        static bool TryExtra(string lang,string key,out string value)
        {
            // Cleared first because the && in the return statement only assigns value when the
            // language lookup succeeds. A language miss would otherwise leave the out parameter
            // unassigned.
            value=null;
            // The whole table, with every inner dictionary, is built anew on each call and dropped
            // afterwards, so every lookup that reaches TryExtra allocates the full set. Most inner
            // tables hold the same eight keys. The two Portuguese entries differ only in their
            // storage_help wording. French alone also carries remote, hammer and tutorial keys.
            var locales=new Dictionary<string,Dictionary<string,string>>(StringComparer.OrdinalIgnoreCase){
                ["Swedish"]=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase){{"network_line","Nätverk: {0}   |   Kapacitet: {1}/{2}   |   Kärnans räckvidd: {3} m"},{"item_details","Föremålsdetaljer"},{"hover_item_help","Håll musen över ett föremål för detaljer, vikt och lagrat antal."},{"repair_on","Reparation vid lagring: PÅ (station + nivå krävs)"},{"repair_off","Reparation vid lagring: AV"},{"storage_help","Klicka för att ta ut • Släpp ett föremål här för att lagra."},{"weight","Vikt"},{"stored","Lagrad"}},
                ["French"]=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase){{"network_line","Réseau: {0}   |   Capacité: {1}/{2}   |   Portée du cœur: {3} m"},{"item_details","Détails de l’objet"},{"hover_item_help","Survolez un objet pour afficher ses détails, son poids et la quantité stockée."},{"repair_on","Réparation au dépôt : ACTIVÉE (station + niveau requis)"},{"repair_off","Réparation au dépôt : DÉSACTIVÉE"},{"storage_help","Cliquez pour retirer • Déposez un objet ici pour le stocker."},{"weight","Poids"},{"stored","Stocké"},{"wireless_remote_desc","Utiliser : ouvrir le Magic Storage lié. Maj + Utiliser en regardant un cœur de stockage : lier/re-lier. Ctrl + Utiliser : consommer le prochain trophée de boss pour augmenter la portée sans fil."},{"wireless_tier","Niveau sans fil"},{"range","Portée"},{"core","Cœur"},{"linked","Lié"},{"unlinked","Non lié"},{"remote_use","Utiliser : ouvrir le stockage lié"},{"remote_shift_use","Maj + Utiliser : lier/re-lier au cœur visé"},{"remote_ctrl_use","Ctrl + Utiliser : appliquer le prochain trophée de boss"},{"next","Suivant"},{"maximum_tier_global","Niveau maximal : portée globale/illimitée"},{"unlimited","Illimitée"},{"magic_storage_hammer","Marteau Magic Storage"},{"magic_storage_hammer_desc","Un marteau de construction relié au stockage. Avec une Télécommande de stockage sans fil liée dans votre inventaire, les constructions sélectionnées peuvent utiliser les matériaux de ce réseau Magic Storage."},{"tutorial_button","Tutoriel"},{"tutorial_title","Tutoriel sans spoiler"},{"tutorial_window_title","Magic Storage — Tutoriel sans spoiler"}},
                ["Italian"]=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase){{"network_line","Rete: {0}   |   Capacità: {1}/{2}   |   Raggio nucleo: {3} m"},{"item_details","Dettagli oggetto"},{"hover_item_help","Passa su un oggetto per dettagli, peso e quantità conservata."},{"repair_on","Ripara al deposito: SÌ (stazione + livello richiesti)"},{"repair_off","Ripara al deposito: NO"},{"storage_help","Clicca per ritirare • Trascina qui un oggetto per depositarlo."},{"weight","Peso"},{"stored","Conservato"}},
                ["German"]=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase){{"network_line","Netzwerk: {0}   |   Kapazität: {1}/{2}   |   Kernreichweite: {3} m"},{"item_details","Gegenstandsdetails"},{"hover_item_help","Bewege den Mauszeiger über einen Gegenstand für Details, Gewicht und Menge."},{"repair_on","Reparatur beim Einlagern: AN (Station + Stufe erforderlich)"},{"repair_off","Reparatur beim Einlagern: AUS"},{"storage_help","Klicken zum Entnehmen • Gegenstand hier ablegen zum Einlagern."},{"weight","Gewicht"},{"stored","Gelagert"}},
                ["Spanish"]=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase){{"network_line","Red: {0}   |   Capacidad: {1}/{2}   |   Alcance del núcleo: {3} m"},{"item_details","Detalles del objeto"},{"hover_item_help","Pasa el cursor sobre un objeto para ver detalles, peso y cantidad almacenada."},{"repair_on","Reparar al depositar: SÍ (estación + nivel requeridos)"},{"repair_off","Reparar al depositar: NO"},{"storage_help","Haz clic para retirar • Suelta aquí un objeto para guardarlo."},{"weight","Peso"},{"stored","Almacenado"}},
                ["Russian"]=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase){{"network_line","Сеть: {0}   |   Вместимость: {1}/{2}   |   Радиус ядра: {3} m"},{"item_details","Сведения о предмете"},{"hover_item_help","Наведите на предмет, чтобы увидеть сведения, вес и количество."},{"repair_on","Ремонт при хранении: ВКЛ (требуются станция + уровень)"},{"repair_off","Ремонт при хранении: ВЫКЛ"},{"storage_help","Щёлкните, чтобы забрать • Перетащите предмет сюда для хранения."},{"weight","Вес"},{"stored","Хранится"}},
                ["Romanian"]=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase){{"network_line","Rețea: {0}   |   Capacitate: {1}/{2}   |   Raza nucleului: {3} m"},{"item_details","Detalii obiect"},{"hover_item_help","Treci peste un obiect pentru detalii, greutate și cantitatea stocată."},{"repair_on","Reparare la depozitare: PORNITĂ (stație + nivel necesare)"},{"repair_off","Reparare la depozitare: OPRITĂ"},{"storage_help","Clic pentru retragere • Plasează aici un obiect pentru stocare."},{"weight","Greutate"},{"stored","Stocat"}},
                ["Bulgarian"]=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase){{"network_line","Мрежа: {0}   |   Капацитет: {1}/{2}   |   Обхват на ядрото: {3} m"},{"item_details","Детайли за предмет"},{"hover_item_help","Посочете предмет за детайли, тегло и съхранено количество."},{"repair_on","Ремонт при прибиране: ВКЛ (изискват се станция + ниво)"},{"repair_off","Ремонт при прибиране: ИЗКЛ"},{"storage_help","Щракнете за изваждане • Пуснете предмет тук за съхранение."},{"weight","Тегло"},{"stored","Съхранено"}},
                ["Macedonian"]=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase){{"network_line","Мрежа: {0}   |   Капацитет: {1}/{2}   |   Опсег на јадрото: {3} m"},{"item_details","Детали за предмет"},{"hover_item_help","Покажете предмет за детали, тежина и складирана количина."},{"repair_on","Поправка при складирање: ВКЛ (потребни се станица + ниво)"},{"repair_off","Поправка при складирање: ИСКЛ"},{"storage_help","Клик за вадење • Пуштете предмет тука за складирање."},{"weight","Тежина"},{"stored","Складирано"}},
                ["Finnish"]=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase){{"network_line","Verkko: {0}   |   Kapasiteetti: {1}/{2}   |   Ytimen kantama: {3} m"},{"item_details","Esineen tiedot"},{"hover_item_help","Vie osoitin esineen päälle nähdäksesi tiedot, painon ja määrän."},{"repair_on","Korjaus talletettaessa: PÄÄLLÄ (asema + taso vaaditaan)"},{"repair_off","Korjaus talletettaessa: POIS"},{"storage_help","Napsauta noutaaksesi • Pudota esine tähän talletettavaksi."},{"weight","Paino"},{"stored","Varastoitu"}},
                ["Danish"]=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase){{"network_line","Netværk: {0}   |   Kapacitet: {1}/{2}   |   Kernens rækkevidde: {3} m"},{"item_details","Genstandsdetaljer"},{"hover_item_help","Hold markøren over en genstand for detaljer, vægt og antal."},{"repair_on","Reparation ved lagring: TIL (station + niveau kræves)"},{"repair_off","Reparation ved lagring: FRA"},{"storage_help","Klik for at tage ud • Slip en genstand her for at lagre."},{"weight","Vægt"},{"stored","Gemt"}},
                ["Norwegian"]=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase){{"network_line","Nettverk: {0}   |   Kapasitet: {1}/{2}   |   Kjernerekkevidde: {3} m"},{"item_details","Gjenstandsdetaljer"},{"hover_item_help","Hold pekeren over en gjenstand for detaljer, vekt og antall."},{"repair_on","Reparasjon ved lagring: PÅ (stasjon + nivå kreves)"},{"repair_off","Reparasjon ved lagring: AV"},{"storage_help","Klikk for å ta ut • Slipp en gjenstand her for å lagre."},{"weight","Vekt"},{"stored","Lagret"}},
                ["Icelandic"]=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase){{"network_line","Net: {0}   |   Rými: {1}/{2}   |   Drægni kjarna: {3} m"},{"item_details","Upplýsingar hlutar"},{"hover_item_help","Færðu bendil yfir hlut fyrir upplýsingar, þyngd og magn."},{"repair_on","Viðgerð við geymslu: KVEIKT (stöð + stig krafist)"},{"repair_off","Viðgerð við geymslu: SLÖKKT"},{"storage_help","Smelltu til að taka • Slepptu hlut hér til að geyma."},{"weight","Þyngd"},{"stored","Geymt"}},
                ["Turkish"]=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase){{"network_line","Ağ: {0}   |   Kapasite: {1}/{2}   |   Çekirdek menzili: {3} m"},{"item_details","Eşya ayrıntıları"},{"hover_item_help","Ayrıntı, ağırlık ve miktar için eşyanın üzerine gelin."},{"repair_on","Depolamada onarım: AÇIK (istasyon + seviye gerekli)"},{"repair_off","Depolamada onarım: KAPALI"},{"storage_help","Almak için tıkla • Depolamak için eşyayı buraya bırak."},{"weight","Ağırlık"},{"stored","Depolanan"}},
                ["Lithuanian"]=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase){{"network_line","Tinklas: {0}   |   Talpa: {1}/{2}   |   Branduolio diapazonas: {3} m"},{"item_details","Daikto informacija"},{"hover_item_help","Užveskite ant daikto, kad matytumėte informaciją, svorį ir kiekį."},{"repair_on","Taisyti dedant: ĮJUNGTA (reikia stoties + lygio)"},{"repair_off","Taisyti dedant: IŠJUNGTA"},{"storage_help","Spustelėkite paimti • Numestą daiktą čia padėsite į saugyklą."},{"weight","Svoris"},{"stored","Saugoma"}},
                ["Czech"]=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase){{"network_line","Síť: {0}   |   Kapacita: {1}/{2}   |   Dosah jádra: {3} m"},{"item_details","Podrobnosti předmětu"},{"hover_item_help","Najeďte na předmět pro podrobnosti, hmotnost a uložené množství."},{"repair_on","Oprava při uložení: ZAP (vyžaduje stanici + úroveň)"},{"repair_off","Oprava při uložení: VYP"},{"storage_help","Kliknutím vyberte • Přetažením sem předmět uložíte."},{"weight","Hmotnost"},{"stored","Uloženo"}},
                ["Hungarian"]=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase){{"network_line","Hálózat: {0}   |   Kapacitás: {1}/{2}   |   Mag hatótáv: {3} m"},{"item_details","Tárgy részletei"},{"hover_item_help","Vidd az egeret egy tárgyra a részletekért, súlyért és mennyiségért."},{"repair_on","Javítás betároláskor: BE (állomás + szint szükséges)"},{"repair_off","Javítás betároláskor: KI"},{"storage_help","Kattints a kivételhez • Húzz ide egy tárgyat a tároláshoz."},{"weight","Súly"},{"stored","Tárolva"}},
                ["Slovak"]=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase){{"network_line","Sieť: {0}   |   Kapacita: {1}/{2}   |   Dosah jadra: {3} m"},{"item_details","Podrobnosti predmetu"},{"hover_item_help","Prejdite na predmet pre podrobnosti, hmotnosť a uložené množstvo."},{"repair_on","Oprava pri uložení: ZAP (vyžaduje stanicu + úroveň)"},{"repair_off","Oprava pri uložení: VYP"},{"storage_help","Kliknutím vyberte • Presunutím sem predmet uložíte."},{"weight","Hmotnosť"},{"stored","Uložené"}},
                ["Polish"]=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase){{"network_line","Sieć: {0}   |   Pojemność: {1}/{2}   |   Zasięg rdzenia: {3} m"},{"item_details","Szczegóły przedmiotu"},{"hover_item_help","Najedź na przedmiot, aby zobaczyć szczegóły, wagę i ilość."},{"repair_on","Naprawa przy odkładaniu: WŁ (wymagana stacja + poziom)"},{"repair_off","Naprawa przy odkładaniu: WYŁ"},{"storage_help","Kliknij, aby wyjąć • Upuść przedmiot tutaj, aby go przechować."},{"weight","Waga"},{"stored","Przechowane"}},
                ["Dutch"]=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase){{"network_line","Netwerk: {0}   |   Capaciteit: {1}/{2}   |   Kernbereik: {3} m"},{"item_details","Itemdetails"},{"hover_item_help","Beweeg over een item voor details, gewicht en opgeslagen aantal."},{"repair_on","Repareren bij opslag: AAN (station + niveau vereist)"},{"repair_off","Repareren bij opslag: UIT"},{"storage_help","Klik om uit te nemen • Laat een item hier los om op te slaan."},{"weight","Gewicht"},{"stored","Opgeslagen"}},
                ["Portuguese"]=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase){{"network_line","Rede: {0}   |   Capacidade: {1}/{2}   |   Alcance do núcleo: {3} m"},{"item_details","Detalhes do item"},{"hover_item_help","Passe sobre um item para ver detalhes, peso e quantidade armazenada."},{"repair_on","Reparar ao depositar: LIGADO (estação + nível necessários)"},{"repair_off","Reparar ao depositar: DESLIGADO"},{"storage_help","Clique para retirar • Largue um item aqui para armazenar."},{"weight","Peso"},{"stored","Armazenado"}},
                ["Portuguese_Brazilian"]=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase){{"network_line","Rede: {0}   |   Capacidade: {1}/{2}   |   Alcance do núcleo: {3} m"},{"item_details","Detalhes do item"},{"hover_item_help","Passe sobre um item para ver detalhes, peso e quantidade armazenada."},{"repair_on","Reparar ao depositar: LIGADO (estação + nível necessários)"},{"repair_off","Reparar ao depositar: DESLIGADO"},{"storage_help","Clique para retirar • Solte um item aqui para armazenar."},{"weight","Peso"},{"stored","Armazenado"}},
                ["Chinese"]=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase){{"network_line","网络: {0}   |   容量: {1}/{2}   |   核心范围: {3} m"},{"item_details","物品详情"},{"hover_item_help","将鼠标悬停在物品上以查看详情、重量和存储数量。"},{"repair_on","存入时修理：开 (需要工作站 + 等级)"},{"repair_off","存入时修理：关"},{"storage_help","点击取出 • 将物品拖到这里存入。"},{"weight","重量"},{"stored","已存储"}},
                ["Chinese_Traditional"]=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase){{"network_line","網路: {0}   |   容量: {1}/{2}   |   核心範圍: {3} m"},{"item_details","物品詳情"},{"hover_item_help","將游標停在物品上以查看詳情、重量和儲存數量。"},{"repair_on","存入時修理：開 (需要工作站 + 等級)"},{"repair_off","存入時修理：關"},{"storage_help","點擊取出 • 將物品拖到這裡存入。"},{"weight","重量"},{"stored","已儲存"}},
                ["Japanese"]=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase){{"network_line","ネットワーク: {0}   |   容量: {1}/{2}   |   コア範囲: {3} m"},{"item_details","アイテム詳細"},{"hover_item_help","アイテムにカーソルを合わせると詳細、重量、保管数を表示します。"},{"repair_on","預け入れ時修理：ON (作業台 + レベルが必要)"},{"repair_off","預け入れ時修理：OFF"},{"storage_help","クリックで取り出す • アイテムをここにドロップして保管。"},{"weight","重量"},{"stored","保管数"}},
                ["Korean"]=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase){{"network_line","네트워크: {0}   |   용량: {1}/{2}   |   코어 범위: {3} m"},{"item_details","아이템 정보"},{"hover_item_help","아이템 위에 마우스를 올리면 정보, 무게, 보관 수량을 표시합니다."},{"repair_on","보관 시 수리: 켜짐 (작업대 + 레벨 필요)"},{"repair_off","보관 시 수리: 꺼짐"},{"storage_help","클릭하여 꺼내기 • 아이템을 여기에 놓아 보관."},{"weight","무게"},{"stored","보관됨"}},
                ["Hindi"]=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase){{"network_line","नेटवर्क: {0}   |   क्षमता: {1}/{2}   |   कोर सीमा: {3} m"},{"item_details","वस्तु विवरण"},{"hover_item_help","विवरण, वजन और संग्रहित मात्रा देखने के लिए वस्तु पर होवर करें।"},{"repair_on","जमा पर मरम्मत: चालू (स्टेशन + स्तर आवश्यक)"},{"repair_off","जमा पर मरम्मत: बंद"},{"storage_help","निकालने के लिए क्लिक करें • संग्रह के लिए वस्तु यहाँ छोड़ें।"},{"weight","वज़न"},{"stored","संग्रहित"}},
                ["Thai"]=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase){{"network_line","เครือข่าย: {0}   |   ความจุ: {1}/{2}   |   ระยะแกน: {3} m"},{"item_details","รายละเอียดไอเทม"},{"hover_item_help","ชี้ที่ไอเทมเพื่อดูรายละเอียด น้ำหนัก และจำนวนที่เก็บไว้"},{"repair_on","ซ่อมเมื่อฝาก: เปิด (ต้องมีสถานี + ระดับ)"},{"repair_off","ซ่อมเมื่อฝาก: ปิด"},{"storage_help","คลิกเพื่อถอน • วางไอเทมที่นี่เพื่อเก็บ"},{"weight","น้ำหนัก"},{"stored","เก็บไว้"}},
                ["Croatian"]=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase){{"network_line","Mreža: {0}   |   Kapacitet: {1}/{2}   |   Domet jezgre: {3} m"},{"item_details","Detalji predmeta"},{"hover_item_help","Prijeđite preko predmeta za detalje, težinu i spremljenu količinu."},{"repair_on","Popravak pri spremanju: UKLJ (potrebni stanica + razina)"},{"repair_off","Popravak pri spremanju: ISKLJ"},{"storage_help","Kliknite za uzimanje • Ispustite predmet ovdje za spremanje."},{"weight","Težina"},{"stored","Spremljeno"}},
                ["Georgian"]=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase){{"network_line","ქსელი: {0}   |   ტევადობა: {1}/{2}   |   ბირთვის რადიუსი: {3} m"},{"item_details","ნივთის დეტალები"},{"hover_item_help","მიიტანეთ კურსორი ნივთზე დეტალების, წონისა და რაოდენობის სანახავად."},{"repair_on","შენახვისას შეკეთება: ჩართული (საჭიროა სადგური + დონე)"},{"repair_off","შენახვისას შეკეთება: გამორთული"},{"storage_help","დააწკაპუნეთ გამოსატანად • ჩააგდეთ ნივთი აქ შესანახად."},{"weight","წონა"},{"stored","შენახული"}},
                ["Greek"]=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase){{"network_line","Δίκτυο: {0}   |   Χωρητικότητα: {1}/{2}   |   Εμβέλεια πυρήνα: {3} m"},{"item_details","Λεπτομέρειες αντικειμένου"},{"hover_item_help","Περάστε πάνω από αντικείμενο για λεπτομέρειες, βάρος και ποσότητα."},{"repair_on","Επισκευή κατά την αποθήκευση: ΕΝΕΡΓΗ (απαιτούνται σταθμός + επίπεδο)"},{"repair_off","Επισκευή κατά την αποθήκευση: ΑΝΕΝΕΡΓΗ"},{"storage_help","Κλικ για ανάληψη • Αφήστε αντικείμενο εδώ για αποθήκευση."},{"weight","Βάρος"},{"stored","Αποθηκευμένο"}},
                ["Serbian"]=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase){{"network_line","Мрежа: {0}   |   Капацитет: {1}/{2}   |   Домет језгра: {3} m"},{"item_details","Детаљи предмета"},{"hover_item_help","Пређите преко предмета за детаље, тежину и количину."},{"repair_on","Поправка при складиштењу: УКЉ (потребни станица + ниво)"},{"repair_off","Поправка при складиштењу: ИСКЉ"},{"storage_help","Клик за узимање • Спустите предмет овде за складиштење."},{"weight","Тежина"},{"stored","Складиштено"}},
                ["Ukrainian"]=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase){{"network_line","Мережа: {0}   |   Місткість: {1}/{2}   |   Радіус ядра: {3} m"},{"item_details","Відомості про предмет"},{"hover_item_help","Наведіть на предмет, щоб побачити відомості, вагу та кількість."},{"repair_on","Ремонт при зберіганні: УВІМК (потрібні станція + рівень)"},{"repair_off","Ремонт при зберіганні: ВИМК"},{"storage_help","Клацніть, щоб забрати • Перетягніть предмет сюди для зберігання."},{"weight","Вага"},{"stored","Збережено"}},
                ["Latvian"]=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase){{"network_line","Tīkls: {0}   |   Ietilpība: {1}/{2}   |   Kodola diapazons: {3} m"},{"item_details","Priekšmeta informācija"},{"hover_item_help","Novietojiet kursoru uz priekšmeta, lai redzētu informāciju, svaru un daudzumu."},{"repair_on","Labot glabājot: IESL (nepieciešama stacija + līmenis)"},{"repair_off","Labot glabājot: IZSL"},{"storage_help","Klikšķiniet, lai izņemtu • Nometiet priekšmetu šeit glabāšanai."},{"weight","Svars"},{"stored","Glabāts"}}
            };
            Dictionary<string,string> d;
            // Both lookups ignore case. A language that is present but lacks the key returns
            // false, and T moves on to L. For example, Swedish with "craft" misses here, and L
            // then supplies "Tillverka".
            return locales.TryGetValue(lang,out d)&&d.TryGetValue(key,out value);
        }
        /// <summary>
        /// Resolution order is: the MSTutorialAndHammerLoc texts for tutorial and hammer keys, then
        /// Remote, then TryExtra, then the core table L, then English. The first source that has the
        /// key wins. The English text is computed first, so every miss ends on the same fallback.
        /// </summary>
        internal static string T(string key) {
            // The fallback is computed before any language work, so every later miss can return
            // it. A key absent from En comes back unchanged: T("no_such_key") returns
            // "no_such_key". A null key makes this TryGetValue throw ArgumentNullException, before
            // any language lookup is made.
            string fallback = En.TryGetValue(key, out var e) ? e : key;
            // Reading Language here runs the reflection lookup once for each T call, and the name
            // is normalized before any table is consulted.
            string lang = NormalizeLanguage(Language);
            // Texts is filled by MSTutorialAndHammerLoc.Try and read only inside the branch where
            // that call returned true.
            string[] texts;
            // texts is read at indices 0 to 3 only. Index 1 serves both the tutorial title and,
            // prefixed with "Magic Storage — ", the window title.
            if (MSTutorialAndHammerLoc.Try(lang, out texts)) {
                // When Try succeeds but the key is none of the five checked here, control falls
                // through to the sources below instead of returning. A language with tutorial
                // texts still gets its other keys from Remote, TryExtra or L.
                if (string.Equals(key,"tutorial_button",StringComparison.OrdinalIgnoreCase)) return texts[0];
                if (string.Equals(key,"tutorial_title",StringComparison.OrdinalIgnoreCase)) return texts[1];
                // The prefix is fixed text and is not translated. A translated title "X" becomes
                // "Magic Storage — X".
                if (string.Equals(key,"tutorial_window_title",StringComparison.OrdinalIgnoreCase)) return "Magic Storage — "+texts[1];
                if (string.Equals(key,"magic_storage_hammer",StringComparison.OrdinalIgnoreCase)) return texts[2];
                if (string.Equals(key,"magic_storage_hammer_desc",StringComparison.OrdinalIgnoreCase)) return texts[3];
            }
            // Worked case: for language "German" and key "wireless_tier", the tutorial branch
            // returns nothing for this key. Remote then finds "wireless_tier" at index 1 of the
            // German array and returns "Funkstufe".
            if (TryRemote(lang,key,out var remote)) return remote;
            // Worked case: for "Portuguese_Brazilian" and key "stored", Remote has no such key.
            // TryExtra's Brazilian table then supplies "Armazenado".
            if (TryExtra(lang,key,out var extra)) return extra;
            // L holds only the keys D assigns, so this step covers labels such as "craft", "close"
            // or "range_on". For a language L lacks, such as English, the outer TryGetValue fails
            // and the inner lookup never runs.
            if (L.TryGetValue(lang,out var d) && d.TryGetValue(key,out var v)) return v;
            // After normalization, a name containing both "Portugu" and "Brazil" already equals
            // "Portuguese_Brazilian" and was tried in L above. This step therefore only adds a
            // lookup for a Brazil name that lacks "Portugu" and passed through normalization
            // unchanged. The indexer cannot throw KeyNotFoundException, because L declares this
            // entry.
            if (lang.IndexOf("Brazil",StringComparison.OrdinalIgnoreCase)>=0 && L["Portuguese_Brazilian"].TryGetValue(key,out v)) return v;
            if (lang.IndexOf("Traditional",StringComparison.OrdinalIgnoreCase)>=0 && L["Chinese_Traditional"].TryGetValue(key,out v)) return v;
            // A normalized "Chinese_Traditional" also contains "Chinese". A key missing from the
            // traditional table is therefore tried in the simplified Chinese table before the
            // English fallback.
            if (lang.IndexOf("Chinese",StringComparison.OrdinalIgnoreCase)>=0 && L["Chinese"].TryGetValue(key,out v)) return v;
            // Reached when no source holds the key. For example, language "Abenaki" with key
            // "craft" ends here with "Craft". Any language with "magic_storage_full" ends here
            // with "Magic Storage is full", since only En holds that key.
            return fallback;
        }
        /// <summary>
        /// String.Format fills the placeholders from args in order. In English, F("stored_items",
        /// 3) yields "Stored 3 item(s)". Extra arguments are ignored, but a text that refers to a
        /// placeholder index beyond the arguments supplied throws FormatException, so network_line
        /// needs at least four. A fallback key that contains no braces comes back unchanged.
        /// </summary>
        internal static string F(string key, params object[] args)=>string.Format(T(key),args);
    }}
