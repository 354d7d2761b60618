/*
 * Builds a fixed, in-memory help catalogue of topics written in Polish, covering invoicing, KSeF,
 * costs, warehouse, reports, mail sending, settings, backups, privacy and updates. The catalogue
 * comes from one public method, GetTopics, which returns an array of HelpTopic objects; each topic
 * holds a Key, Title, Summary and an array of HelpSection objects. Every section is made through
 * the private Section helper, so each section's Paragraphs and Bullets are non-null even when a
 * topic gives only one of them. The class holds no fields or other shared state, so no call order
 * is needed. Each call builds the whole catalogue afresh from literals.
 */
using PrinoNex.Models;

namespace PrinoNex.Services
{
    /// <summary>
    /// The class is static and has no fields, so the help content exists only as literals inside
    /// GetTopics. Any change to the help text, such as adding a topic or rewording a step, is made
    /// by editing the array there, not by loading data from elsewhere.
    /// </summary>
    public static class HelpContentService
    {
        /// <summary>
        /// Shorthand factory that fills a HelpSection, with `new()` target-typed to the return
        /// type. A missing or null paragraphs or bullets argument becomes
        /// Array.Empty&lt;string&gt;(), so code reading Paragraphs or Bullets can loop over them
        /// without a null check. Warning is copied as given, so it stays null when omitted, and a
        /// consumer must treat null as "no warning". For example, Section("Korekty", new[] { "…" })
        /// yields one paragraph, zero bullets and a null Warning. Because paragraphs is the second
        /// positional parameter, calls that have only bullets must name the argument (`bullets:`),
        /// as many calls below do.
        /// </summary>
        private static HelpSection Section(string heading, string[]? paragraphs = null, string[]? bullets = null, string? warning = null)
            => new()
            {
                Heading = heading,
                Paragraphs = paragraphs ?? Array.Empty<string>(),
                Bullets = bullets ?? Array.Empty<string>(),
                Warning = warning
            };

        /// <summary>
        /// Expression-bodied, so each call runs the array initializer again and returns a new array
        /// with new HelpTopic and HelpSection objects; callers never share the same topic instances
        /// across calls. The array is returned typed as IReadOnlyList&lt;HelpTopic&gt;, and the
        /// topics appear in the same order as they are written below. Some calls pass paragraphs
        /// and bullets positionally, for example Section(heading, paragraphs, bullets, warning: …),
        /// while others name `bullets:` or `warning:` to skip parameters. Moving an argument from
        /// named to positional form can change which property it fills.
        /// </summary>
        public static IReadOnlyList<HelpTopic> GetTopics() => new[]
        {
            new HelpTopic
            {
                // Key holds a short lowercase identifier, while Title and Summary hold the text
                // shown to the user. Nothing in this class checks that Key values are unique; the
                // keys written here differ from one another, and a new topic needs a new key to
                // stay distinguishable by key. The "start" topic gives its first section only
                // bullets through the named argument, and its second only paragraphs through the
                // positional one, so each section ends up with one empty list.
                Key = "start", Title = "Pierwsze kroki",
                Summary = "Najważniejsze ustawienia potrzebne przed wystawieniem pierwszej faktury.",
                Sections = new[] {
                    Section("Konfiguracja", bullets: new[] { "W Ustawieniach uzupełnij dane firmy i sprawdź NIP, adres oraz rachunek bankowy.", "Wybierz właściwe środowisko KSeF. Środowisko testowe nie wysyła dokumentów do produkcyjnego KSeF.", "Na formularzu każdej faktury sprawdź jej numer, daty, termin płatności i rodzaj płatności." }),
                    Section("Gdzie są dane?", new[] { "Dokumenty i ustawienia są zasadniczo przechowywane lokalnie na komputerze użytkownika. Regularnie wykonuj kopie zapasowe." })
                }
            },
            new HelpTopic
            {
                Key = "sop", Title = "Szybkie instrukcje — co kliknąć",
                Summary = "Najczęstsze zadania opisane jako krótka procedura: kiedy użyć, kolejne kroki i oczekiwany wynik.",
                Sections = new[] {
                    Section("Wystaw i wyślij fakturę do KSeF", new[] { "Użyj, gdy dokument ma zostać od razu przekazany do KSeF." }, new[] {
                        "Otwórz „+ Nowa faktura” i sprawdź dane sprzedawcy.",
                        "Wybierz lub wpisz nabywcę, dodaj pozycje oraz ustaw daty i płatność.",
                        "Zaznacz właściwe adnotacje, np. metodę kasową P_16 — nie zastępuj ich samym tekstem w Uwagach.",
                        "Sprawdź podsumowanie i kliknij „Wystaw i wyślij do KSeF”.",
                        "Po wysłaniu otwórz Sprzedaż → Faktury wystawione i sprawdź historię: wysłana, przyjęta i UPO."
                    }),
                    Section("Automatyczne offline24", new[] { "Jeśli podczas zwykłego wystawiania nie ma internetu albo KSeF jest niedostępny, program może automatycznie wystawić fakturę offline24." }, new[] {
                        "Dodaj w Ustawienia → KSeF osobny certyfikat typu Offline i włącz automatyczne przejście.",
                        "Klikaj standardowe „Wyślij do KSeF” — nie ma osobnego trybu pracy na formularzu.",
                        "Przy problemie z połączeniem program utworzy PDF z KODEM I i KODEM II oraz zapisze dokument w kolejce.",
                        "Gdy aplikacja działa i internet wróci, kolejka spróbuje wysłać fakturę automatycznie.",
                        "Błąd danych, uwierzytelnienia lub operacja z już utworzoną sesją nie uruchamiają automatycznego offline."
                    }, warning: "„Zapisz lokalnie” tworzy szkic i nie jest wystawieniem w trybie offline24."),
                    Section("Zapisz fakturę bez wysyłki", new[] { "Użyj, gdy dokument ma pozostać szkicem lokalnym albo wysyłkę wykonasz później." }, new[] {
                        "Uzupełnij fakturę tak samo jak przy wysyłce.",
                        "Kliknij „Zapisz lokalnie” i wybierz miejsce PDF.",
                        "Na liście faktur wybierz dokument i użyj wysyłki do KSeF dopiero po jego ponownym sprawdzeniu."
                    }, warning: "Zapis lokalny nie przekazuje dokumentu do KSeF."),
                    Section("Pobierz i rozlicz koszt", new[] { "Użyj do faktur zakupowych otrzymanych w KSeF." }, new[] {
                        "Otwórz Koszty i kliknij „Pobierz zakupy z KSeF”.",
                        "Najpierw przejrzyj dokumenty ze znacznikiem „Nowa”.",
                        "Otwórz „Szczegóły i klasyfikacja”, sprawdź podgląd, kategorię, Koszt % i VAT %.",
                        "W razie potrzeby zaznacz zapamiętanie reguły dla sprzedawcy.",
                        "Kliknij „Zatwierdź i zapisz”. Dopiero wtedy koszt zostanie ujęty w pomocniczych sumach raportów."
                    }),
                    Section("Połącz KSeF certyfikatem", new[] { "Użyj jako alternatywy dla tokenu i przygotowanie do okresu po jego wycofaniu." }, new[] {
                        "W KSeF pobierz certyfikat „Uwierzytelnienie w systemie KSeF”.",
                        "W Ustawieniach wybierz właściwe środowisko i metodę „Certyfikat”.",
                        "Zaimportuj PFX/P12 albo CRT wraz z odpowiadającym kluczem prywatnym.",
                        "Podaj hasło w oknie aplikacji, zapisz i kliknij „Testuj połączenie”.",
                        "Po sukcesie sprawdź, czy po ponownym wejściu nadal wybrany jest certyfikat."
                    }, warning: "Certyfikat do podpisu linku weryfikacyjnego nie służy do uwierzytelniania aplikacji."),
                    Section("Przyjmij zakup do Magazynu", new[] { "Użyj tylko dla towarów, których ilość ma zwiększyć stan." }, new[] {
                        "Otwórz Koszty, zaznacz fakturę i kliknij „Dodaj do magazynu”.",
                        "Przy każdej pozycji wybierz istniejący produkt albo utwórz nowy ze SKU.",
                        "Wpisz rzeczywistą przyjmowaną ilość; możesz przyjąć tylko część faktury.",
                        "Zatwierdź. Powstanie PZ, a stan i średnia cena zakupu zostaną przeliczone.",
                        "Sprawdź wynik w Magazyn → Dokumenty magazynowe albo Historia produktu."
                    }),
                    Section("Sprzedaj towar ze skutkiem WZ", new[] { "Użyj, gdy po zapisaniu faktury stan ma się automatycznie zmniejszyć." }, new[] {
                        "Najpierw powiąż towar z Magazynem w Kartotece.",
                        "Na fakturze wybierz dokładnie tę pozycję z podpowiedzi Kartoteki.",
                        "Pozostaw zaznaczone „Wywołaj skutek magazynowy (WZ)”.",
                        "Zapisz albo wyślij fakturę.",
                        "Sprawdź WZ i kontrahenta w dokumentach magazynowych."
                    })
                }
            },
            new HelpTopic
            {
                Key = "sales", Title = "Faktury sprzedaży",
                Summary = "Tworzenie, zapis, PDF, korekty i wysyłka dokumentów sprzedaży.",
                Sections = new[] {
                    Section("Wystawianie krok po kroku", bullets: new[] {
                        "Otwórz zakładkę Wystaw fakturę.",
                        "Sprawdź numer faktury, miejsce i datę wystawienia, datę wykonania usługi, termin oraz rodzaj płatności.",
                        "Uzupełnij dane nabywcy i dodaj przynajmniej jedną pozycję.",
                        "Sprawdź podsumowanie netto, VAT i brutto.",
                        "Kliknij „Wyślij do KSeF”, jeśli dokument ma zostać wysłany. Program sprawdzi dane, poprosi o potwierdzenie i sam zapisze aktualną fakturę lokalnie przed wysłaniem."}),
                    Section("Zapis bez wysyłania", new[] { "Jeśli nie chcesz jeszcze wysyłać faktury do KSeF, kliknij „Zapisz lokalnie”. Wskaż miejsce zapisania PDF. Program zapisze fakturę w lokalnej bazie oraz utworzy PDF i XML, ale nie prześle dokumentu do KSeF." }),
                    Section("Co dzieje się przy błędzie?", new[] { "Jeżeli brakuje wymaganych danych, program nie rozpocznie wysyłki i pokaże listę pól do poprawienia. Anulowanie okna potwierdzenia także nie wysyła dokumentu." }),
                    Section("PDF a KSeF", new[] { "PDF jest czytelną reprezentacją dokumentu. Dokumentem przesyłanym do KSeF jest XML. Podgląd oficjalnej wizualizacji KSeF powstaje lokalnie na podstawie XML." }),
                    Section("Korekty", new[] { "Korekta powinna wskazywać dokument pierwotny i przyczynę. Przed wysłaniem sprawdź wartości oraz dane nabywcy." })
                }
            },
            new HelpTopic
            {
                Key = "ksef", Title = "KSeF",
                Summary = "Połączenie, wysyłka, status, UPO i oficjalna wizualizacja.",
                Sections = new[] {
                    Section("Połączenie tokenem lub certyfikatem", new[] { "W Ustawieniach KSeF wybierz sposób uwierzytelnienia osobno dla środowiska testowego i produkcyjnego. Token jest najprostszą opcją na okres, w którym KSeF go obsługuje. Certyfikat pozwala przygotować aplikację do automatycznego łączenia po wycofaniu tokenów." },
                                                       bullets: new[] {
                                                           "Token albo certyfikat musi odpowiadać wybranemu środowisku i firmie.",
                                                           "Do uwierzytelnienia wybierz certyfikat KSeF „Uwierzytelnienie w systemie KSeF”, nie „Podpis linku do weryfikacji wystawcy”.",
                                                           "Plik .crt zawiera certyfikat publiczny. Do działania potrzebny jest także odpowiadający mu klucz prywatny albo plik PFX/P12 zawierający oba elementy.",
                                                           "Po imporcie użyj „Testuj połączenie”. Wybrana metoda zostaje zapamiętana dla danego środowiska."
                                                       }, warning: "Token, klucz prywatny i hasło certyfikatu są sekretami. Nie wysyłaj ich e-mailem ani komunikatorem i nie udostępniaj osobom postronnym."),
                    Section("Wysyłka i status", bullets: new[] {
                        "Wysłanie faktury przekazuje XML do KSeF.",
                        "Status informuje, czy dokument został przyjęty, jest przetwarzany albo został odrzucony.",
                        "UPO jest urzędowym potwierdzeniem przyjęcia. Zachowaj je razem z dokumentem."}),
                    Section("Offline24 i automatyczna kolejka", new[] { "Faktura offline24 jest wystawiana przed wysłaniem do KSeF. Dlatego program wymaga osobnego certyfikatu Offline, podpisuje KOD II i pokazuje termin przekazania." },
                                              bullets: new[] {
                                                  "KOD I weryfikuje fakturę, a przed nadaniem numeru ma oznaczenie OFFLINE.",
                                                  "KOD II z oznaczeniem CERTYFIKAT potwierdza wystawcę.",
                                                  "Próby wysyłki są ponawiane tylko dopóki KSeF nie utworzy sesji. Po utworzeniu sesji aplikacja sprawdza status zamiast wysyłać dokument drugi raz.",
                                                  "Po przyjęciu ponownie generowany PDF ma jeden kod weryfikacyjny z numerem KSeF."
                                              }, warning: "Aplikacja wysyła kolejkę, gdy jest uruchomiona. Nie odkładaj ręcznej kontroli do ostatniej chwili przed terminem."),
                    Section("Historia dokumentu", new[] { "Po zaznaczeniu faktury na liście sprzedaży zobaczysz prostą historię: utworzenie, wysłanie do KSeF, przyjęcie oraz pobranie UPO. Dzięki temu nie trzeba odgadywać, na jakim etapie znajduje się dokument." }),
                    Section("Wizualizacja", new[] { "Oficjalna wizualizacja jest generowana ze źródłowego XML według wzoru CIRF/MF. Nie zastępuje XML ani UPO." })
                }
            },
            new HelpTopic
            {
                Key = "costs", Title = "Koszty i klasyfikacja",
                Summary = "Pobieranie kosztów z KSeF, kategoria, procent kosztu i odliczenie VAT.",
                Sections = new[] {
                    Section("Faktura spoza KSeF", new[] { "W zakładce „Koszty” kliknij „+ Faktura spoza KSeF”. Wprowadź sprzedawcę, numer, datę i pozycje faktury, korzystając z cen netto albo brutto. Dokument zostanie zapisany ze statusem „Do klasyfikacji”." },
                                              bullets: new[] {
                                                  "Faktura kosztowa nie wymaga modułu Magazyn.",
                                                  "Jeżeli Magazyn jest aktywny, rozwiń listę produktów, aby wybrać istniejącą kartę ze SKU i aktualnym stanem, albo wpisz nazwę nowego produktu.",
                                                  "Przy każdej pozycji możesz włączyć „Do magazynu”. Zapis automatycznie utworzy jeden PZ dla wszystkich oznaczonych pozycji.",
                                                  "Jeżeli żadna pozycja nie jest oznaczona, faktura zostanie zapisana wyłącznie w Kosztach.",
                                                  "Usługi i pozostałe pozycje pozostają na fakturze kosztowej, ale nie zwiększają stanu magazynu.",
                                                  "Program blokuje ponowne zapisanie faktury o tym samym numerze i NIP-ie sprzedawcy."
                                              }),
                    Section("Klasyfikacja", new[] { "Program może podpowiedzieć kategorię, procent zaliczenia do kosztów i procent odliczenia VAT. Typowy zakup firmowy podatnika VAT będzie często miał 100% kosztu i 100% VAT, ale wyjątki należy sprawdzić." },
                                              bullets: new[] { "Koszt % określa część wartości ujmowaną jako koszt.", "VAT % określa część podatku naliczonego możliwą do odliczenia.", "Klasyfikuj koszt pozwala zmienić podpowiedź przed zatwierdzeniem." }),
                    Section("Nowe dokumenty", new[] { "Świeżo pobrana faktura kosztowa ma oznaczenie „Nowa”. Znacznik znika po otwarciu szczegółów i nie wraca przy kolejnej synchronizacji. W szczegółach zobaczysz również czas wpływu dokumentu do KSeF oraz czas pobrania do aplikacji." }),
                    Section("Zatwierdź podpowiedź", new[] { "Przycisk akceptuje widoczną kategorię i procenty oraz zmienia status z „Do sprawdzenia” na „Zatwierdzony”. Dopiero zatwierdzony dokument w PLN trafia do sum raportu zakupowego i pomocniczego rozliczenia VAT." },
                                              warning: "Zatwierdzenie klasyfikacji niczego nie wysyła do KSeF. Jeśli nie zatwierdzisz, faktura pozostanie zapisana, ale nie będzie liczona w tych zestawieniach."),
                    Section("Podgląd PDF", new[] { "Podgląd kosztu pokazuje oficjalną wizualizację utworzoną lokalnie ze źródłowego XML KSeF." })
                }
            },
            new HelpTopic
            {
                Key = "warehouse-overview", Title = "Magazyn — zasady działania",
                Summary = "Kartoteka towarów, stan, ceny, SKU oraz powiązanie magazynu z fakturami.",
                Sections = new[] {
                    Section("Do czego służy moduł", new[] { "Magazyn jest opcjonalnym modułem licencji. Po jego włączeniu w aplikacji pojawia się zakładka „Magazyn”, możliwość przyjmowania pozycji z faktur kosztowych KSeF oraz obsługa skutku magazynowego faktur sprzedaży." },
                                                   bullets: new[] { "PZ zwiększa stan na podstawie zakupu.", "WZ zmniejsza stan na podstawie sprzedaży.", "PW i RW służą do ręcznego przychodu i rozchodu.", "INW służy do ręcznej korekty stanu po inwentaryzacji." }),
                    Section("Kartoteka a magazyn", new[] { "Kartoteka pozycji przechowuje nazwę, jednostkę, stawkę VAT i cenę sprzedaży używaną na fakturze. Towar magazynowy jest dodatkowo powiązany z pozycją magazynu, która ma własne SKU, stan i średnią cenę zakupu." },
                                              bullets: new[] { "W Kartotece zaznacz „Towar magazynowy”, a następnie wybierz istniejący produkt magazynowy albo podaj SKU dla nowego produktu.", "Przy dodawaniu pozycji do faktury wybieraj ją z Kartoteki. Dzięki temu program zna dokładne powiązanie z magazynem.", "Samo wpisanie podobnej nazwy ręcznie nie jest tak pewne jak wybór pozycji z Kartoteki." }),
                    Section("Jak identyfikowany jest towar", new[] { "Podstawowym identyfikatorem jest wewnętrzne powiązanie pozycji Kartoteki z konkretnym produktem magazynowym. Przy wystawianiu faktury wybierz towar z podpowiedzi Kartoteki — samo ręczne wpisanie identycznej nazwy nie tworzy powiązania i nie zmienia stanu." },
                                                                   bullets: new[] { "Przy zakupie program może bezpiecznie rozpoznać istniejący produkt po dokładnie zgodnym, niepustym SKU.", "Nazwa produktu nie służy już do automatycznego łączenia, ponieważ różne towary mogą mieć podobne albo takie same nazwy.", "Tabela pozycji faktury pokazuje status „Magazyn” albo „Bez magazynu”.", "Jeżeli ręcznie wpisana pozycja odpowiada towarowi z Kartoteki, program ostrzega przed wystawieniem faktury bez skutku dla tej pozycji." }),
                    Section("Stan i cena zakupu", new[] { "Stan jest sumą nieanulowanych ruchów magazynowych. Cena zakupu pokazywana w magazynie jest średnią ważoną z przyjęć; nie jest to metoda FIFO. Dokument sprzedaży zmniejsza ilość, ale nie zmienia średniej ceny zakupu." },
                                              warning: "Magazyn jest ewidencją ilościowo-wartościową pomocną w analizie zakupu i sprzedaży. Nie zastępuje pełnego systemu WMS ani samodzielnej decyzji księgowej o sposobie wyceny zapasów."),
                    Section("Dane i trwałość", new[] { "Produkty, ruchy i dokumenty magazynowe są zapisywane w lokalnej bazie właściwej dla aktywnego profilu firmy. Po zamknięciu i ponownym uruchomieniu aplikacji stan powinien pozostać widoczny. Kopia zapasowa danych aplikacji obejmuje również magazyn." })
                }
            },
            new HelpTopic
            {
                Key = "warehouse-purchase", Title = "Magazyn — zakup i PZ z KSeF",
                Summary = "Przyjęcie całej lub części faktury kosztowej, wybór produktu i kontrola pozostałej ilości.",
                Sections = new[] {
                    Section("Rozpoczęcie przyjęcia", bullets: new[] {
                        "Otwórz zakładkę z fakturami kosztowymi pobranymi z KSeF.",
                        "Zaznacz fakturę i kliknij „Dodaj do magazynu”.",
                        "W oknie przyjęcia zdecyduj osobno dla każdej pozycji, czy ma wejść do magazynu, w jakiej ilości i do którego produktu ma zostać przypisana.",
                        "Zatwierdzenie tworzy dokument PZ i zwiększa stan wybranych produktów."
                    }),
                    Section("Przyjęcie częściowe", new[] { "Nie trzeba przyjmować całej faktury za jednym razem. Program zapamiętuje ilość już przyjętą z każdej pozycji i przy kolejnym otwarciu pokazuje ilość pozostałą. Dlatego tę samą fakturę można dodać ponownie tylko w zakresie, który jeszcze nie został przyjęty." },
                                                             warning: "Nie zwiększaj ręcznie ilości ponad rzeczywistą ilość z faktury. Jeśli wcześniejsze PZ było błędne, skoryguj stan ruchem INW/RW zamiast tworzyć sztuczne ponowne przyjęcie."),
                    Section("Produkt istniejący lub nowy", bullets: new[] {
                        "Wybierz istniejący produkt magazynowy, gdy zakup dotyczy towaru, który już masz w magazynie.",
                        "Wybierz utworzenie nowego produktu, gdy jest to nowy asortyment.",
                        "Dla nowego produktu program może nadać automatyczne SKU w formacie MAG-000001, MAG-000002 itd.",
                        "Nowa pozycja trafia także do Kartoteki jako towar magazynowy. Uzupełnij w Kartotece właściwą cenę sprzedaży — cena zakupu z PZ nie staje się automatycznie ceną sprzedaży."
                    }),
                    Section("Źródło i kontrahent", new[] { "PZ zachowuje numer faktury źródłowej, numer KSeF (jeżeli jest dostępny), nazwę sprzedawcy, NIP, datę oraz ceny zakupu. Informacje te można później sprawdzić w dokumentach magazynowych i historii produktu." }),
                                 Section("Zakupy spoza KSeF", new[] { "W zakładce „Magazyn” wybierz „Zakup spoza KSeF”. Uzupełnij numer i datę faktury, nazwę oraz NIP dostawcy, a następnie dodaj wszystkie towary z ilością, ceną netto lub brutto i stawką VAT. Zapis tworzy dokument PZ." },
                                                       bullets: new[] { "Przełącznik „Sposób ceny” pozwala wpisać cenę jednostkową netto albo brutto; program wylicza pozostałe wartości według wybranej stawki VAT.", "Opcja „Uwzględnij również w kosztach i raportach” tworzy także fakturę kosztową ze statusem „Do sprawdzenia”.", "Dopiero zatwierdzenie klasyfikacji kosztu powoduje uwzględnienie dokumentu w sumach raportu zakupów, VAT/JPK i zestawieniu rocznym.", "Nie zaznaczaj tej opcji, jeżeli faktura została już ujęta w kosztach inną drogą.", "Faktury nie można usunąć z Kosztów, dopóki jej PZ jest aktywny. Najpierw anuluj PZ z podaniem powodu, aby wycofać stan, a następnie usuń wpis kosztowy." })
                }
            },
            new HelpTopic
            {
                Key = "warehouse-sale", Title = "Magazyn — sprzedaż i WZ",
                Summary = "Automatyczne zdejmowanie stanu, wyłączenie skutku dla jednej faktury oraz tworzenie i anulowanie WZ.",
                Sections = new[] {
                    Section("Automatyczny skutek magazynowy", new[] { "Na formularzu faktury opcja „Wywołaj skutek magazynowy (WZ)” jest domyślnie zaznaczona. Przy zapisie zwykłej faktury sprzedaży program tworzy WZ dla pozycji powiązanych z magazynem i zmniejsza ich stan. WZ zachowuje numer faktury oraz nazwę i NIP nabywcy." },
                                                              bullets: new[] { "Usługi i zwykłe pozycje bez powiązania magazynowego nie zmieniają stanu.", "Jedna faktura może zawierać jednocześnie towary magazynowe i usługi — WZ obejmie tylko powiązane towary.", "Wysłanie faktury do KSeF nie jest warunkiem utworzenia WZ; skutek powstaje przy zapisie faktury w aplikacji." }),
                    Section("Faktura bez skutku magazynowego", new[] { "Jeżeli konkretna faktura nie ma zmieniać stanu, odznacz „Wywołaj skutek magazynowy (WZ)” przed jej zapisaniem. Ustawienie dotyczy tej faktury, a nie całego modułu." },
                                                    warning: "Odznacz tę opcję świadomie, np. gdy dokumentujesz usługę, zaliczkę, sprzedaż rozliczoną magazynowo innym dokumentem albo nie chcesz jeszcze rozchodować towaru."),
                    Section("Utworzenie WZ po zapisaniu", new[] { "W zakładce z listą faktur zaznacz dokument. Przycisk „Utwórz WZ” włączy skutek magazynowy dla zapisanej faktury i utworzy brakujące ruchy dla rozpoznanych towarów. Po utworzeniu przycisk zmieni się na „Anuluj WZ”." }),
                    Section("Anulowanie WZ", new[] { "„Anuluj WZ” anuluje dokument magazynowy tej faktury. Anulowane ruchy przestają wpływać na stan, ale dokument pozostaje w ewidencji jako ślad operacji. Ponowne użycie „Utwórz WZ” może odtworzyć skutek magazynowy." },
                                           warning: "Anulowanie WZ nie usuwa ani nie koryguje faktury sprzedaży i niczego nie wysyła do KSeF."),
                    Section("Brak zejścia ze stanu", bullets: new[] {
                        "Sprawdź, czy moduł Magazyn jest aktywny w licencji.",
                        "Sprawdź, czy na fakturze zaznaczono skutek magazynowy.",
                        "Sprawdź w Kartotece, czy pozycja jest oznaczona jako „Towar magazynowy” i powiązana z właściwym produktem.",
                        "Najlepiej usuń ręcznie wpisaną pozycję z formularza i dodaj właściwy towar ponownie z Kartoteki.",
                        "Sprawdź dokumenty PZ/WZ i historię produktu, aby potwierdzić, czy WZ rzeczywiście powstał."
                    }),
                    Section("Stan ujemny i korekty", new[] { "Jeżeli zwykła faktura pierwotna miała skutek magazynowy, jej korekta ilościowa automatycznie tworzy osobny dokument KOR. Zmniejszenie sprzedanej ilości zapisuje PZK i przywraca towar, a zwiększenie zapisuje WZK i wydaje dodatkową ilość. Korekta wyłącznie ceny lub danych nabywcy nie zmienia stanu." },
                                                              bullets: new[] { "Program ostrzega przed stanem ujemnym także wtedy, gdy korekta zwiększa sprzedaną ilość.", "Edycja korekty zastępuje jej wcześniejszy skutek — nie nalicza go drugi raz.", "Pierwotny dokument WZ pozostaje bez zmian, dzięki czemu historia jest czytelna." })
                }
            },
            new HelpTopic
            {
                Key = "warehouse-manual", Title = "Magazyn — ruch ręczny PW, RW i INW",
                Summary = "Ręczne zwiększenie, zmniejszenie i ustawienie stanu wraz z obowiązkowym uzasadnieniem.",
                Sections = new[] {
                    Section("Jak dodać ruch", bullets: new[] {
                        "Otwórz zakładkę „Magazyn” i zaznacz produkt.",
                        "Kliknij „Ruch ręczny”.",
                        "Wybierz rodzaj operacji, datę, ilość i — gdy jest potrzebna — cenę zakupu.",
                        "Wpisz czytelne uzasadnienie, np. numer dokumentu, zwrot, uszkodzenie albo wynik spisu.",
                        "Zatwierdzenie tworzy osobny dokument PW, RW albo INW i od razu przelicza stan."
                    }),
                    Section("PW — przychód wewnętrzny", new[] { "PW zwiększa stan bez dokumentu zakupu. Używaj go między innymi dla zwrotu towaru do magazynu, produkcji własnej albo stanu początkowego. Fakturę zakupu spoza KSeF wprowadzaj przez „Zakup spoza KSeF”, aby powstał prawidłowy dokument PZ z dostawcą i numerem faktury. Podany koszt jednostkowy PW uczestniczy w obliczeniu średniej ważonej." }),
                    Section("RW — rozchód wewnętrzny", new[] { "RW zmniejsza stan, np. z powodu zużycia firmowego, uszkodzenia, próbki lub wydania niezwiązanego z fakturą sprzedaży. Program nie pozwala w ruchu ręcznym wydać więcej niż wynosi aktualny stan." }),
                    Section("INW — korekta inwentaryzacyjna", new[] { "INW służy do doprowadzenia ewidencji do stanu ustalonego podczas spisu. Wpisz rzeczywistą ilość, a program utworzy różnicę zwiększającą albo zmniejszającą stan. W uzasadnieniu opisz spis lub przyczynę rozbieżności." }),
                    Section("Kiedy nie używać ruchu ręcznego", new[] { "Nie twórz PW zamiast PZ tylko po to, aby ponownie przyjąć tę samą pozycję z faktury KSeF. Nie twórz RW, jeżeli właściwe WZ z faktury już istnieje. Najpierw sprawdź dokumenty i historię, aby uniknąć podwójnego ruchu." })
                }
            },
            new HelpTopic
            {
                Key = "warehouse-documents", Title = "Magazyn — dokumenty, historia i kontrola",
                Summary = "Jak sprawdzić źródło stanu, zakup, sprzedaż, kontrahenta i przyczynę ręcznej zmiany.",
                Sections = new[] {
                    Section("Dokumenty PZ/WZ", new[] { "W zakładce „Magazyn” kliknij „Dokumenty PZ/WZ”. Lista obejmuje także PW, RW, INW i KOR. Dokument magazynowy jest oddzielny od faktury, lecz zachowuje jej numer jako źródło. Zobaczysz typ, numer, datę, kontrahenta, NIP, źródło oraz informację, czy dokument został anulowany." },
                                    bullets: new[] { "PZ — przyjęcie z zakupu.", "WZ — wydanie ze sprzedaży.", "KOR — skutek korekty faktury; jego pozycje mają typ PZK albo WZK.", "PW — ręczne zwiększenie.", "RW — ręczne zmniejszenie.", "INW — korekta według stanu rzeczywistego." }),
                    Section("Anulowanie dokumentu", new[] { "Zaznacz dokument magazynowy, wpisz obowiązkowy powód i wybierz „Anuluj dokument”. Anulowany dokument pozostaje w ewidencji, ale jego ruchy przestają wpływać na stan i średnią cenę.",
                                                           "Program przelicza chronologicznie późniejsze ruchy i średnią cenę. Sam fakt istnienia późniejszego przyjęcia nie blokuje anulowania starszego PZ." },
                                    warning: "Anulowanie zostanie zablokowane tylko wtedy, gdy po wycofaniu dokumentu późniejszy rozchód spowodowałby stan ujemny. W takim przypadku najpierw skoryguj lub anuluj wskazany rozchód."),
                    Section("Historia produktu", new[] { "Zaznacz produkt w magazynie i kliknij „Historia produktu”. Historia pokazuje kolejne przychody i rozchody, ilość, cenę, dokument źródłowy, fakturę, numer KSeF, nazwę i NIP dostawcy albo odbiorcy oraz uzasadnienie ruchu ręcznego. Starsze WZ są uzupełniane danymi nabywcy z zapisanej faktury, jeżeli dokument nadal istnieje w bazie. To podstawowe miejsce do wyjaśniania, skąd wziął się aktualny stan." }),
                    Section("Jak sprawdzić marżę", new[] { "Magazyn przechowuje średnią cenę zakupu, a Kartoteka — cenę sprzedaży używaną na fakturze. Pozwala to porównać koszt towaru z ceną sprzedaży. Pamiętaj, że cena w Kartotece może być ceną netto albo brutto zgodnie z trybem wystawianej faktury i nie jest automatycznie aktualizowana po każdym zakupie." }),
                    Section("Raport magazynowy i marża", new[] { "Raport „Magazyn i marża” możesz otworzyć z głównej zakładki „Raporty” albo skrótem „Raport i marża” w Magazynie. Ustaw okres oraz próg niskiego stanu. Raport pokazuje sprzedaż netto z faktur, historyczny koszt własny sprzedanych towarów, marżę kwotową i procentową dla każdego produktu.",
                                                                "Koszt własny oznacza wartość, za jaką firma nabyła towary, które zostały sprzedane w wybranym okresie. Przykład: towar kupiono za 60 zł netto i sprzedano za 100 zł netto — koszt własny wynosi 60 zł, a marża netto 40 zł, czyli 40% sprzedaży." },
                                    bullets: new[] {
                                        "Koszt własny nie jest wartością całego zakupu ani aktualnego zapasu; obejmuje tylko towary faktycznie wydane z magazynu.",
                                        "Koszt WZ i WZK wynika ze średniej ceny obowiązującej w dniu ruchu, więc późniejszy zakup nie zmienia wcześniejszej marży.",
                                        "PZK, czyli zwrot wynikający z korekty sprzedaży, pomniejsza ilość sprzedaży i koszt własny.",
                                        "Korekta wyłącznie ceny zmienia przychód i marżę, ale zgodnie z zasadami nie zmienia ilości ani kosztu rozchodu.",
                                        "Anulowane dokumenty magazynowe nie wpływają na koszt i ilość.",
                                        "Lista stanów obejmuje wszystkie aktywne produkty ze stanem równym lub niższym od ustawionego progu; stany zerowe i ujemne są opisane oddzielnie."
                                    }),
                    Section("Kontrola po operacji", bullets: new[] {
                        "Po PZ sprawdź, czy zwiększył się właściwy produkt i czy dostawca oraz numer faktury są widoczne w historii.",
                        "Po sprzedaży sprawdź, czy utworzono WZ i czy zeszła właściwa ilość.",
                        "Po anulowaniu WZ sprawdź, czy dokument ma status anulowany i przestał wpływać na stan.",
                        "Przy rozbieżności nie twórz losowego ruchu. Najpierw ustal źródło w historii, a potem wykonaj opisany ruch korygujący."
                    }),
                    Section("Obecny zakres modułu", new[] { "Moduł prowadzi jeden magazyn, dokumenty ilościowe, średnią cenę zakupu, powiązania z fakturami oraz skutki ilościowe korekt sprzedaży. Obecnie nie obsługuje wielu lokalizacji, rezerwacji, partii, numerów seryjnych ani FIFO." },
                                    warning: "Przed ważnym rozliczeniem zapasów porównaj stan programu ze spisem rzeczywistym i dokumentami źródłowymi.")
                }
            },
            new HelpTopic
            {
                Key = "reports", Title = "Raporty księgowe",
                Summary = "Zestawienia sprzedaży i zakupów oraz zasady uwzględniania dokumentów.",
                Sections = new[] {
                    Section("Gdzie je znaleźć", new[] { "Główna zakładka „Raporty” zbiera raport sprzedaży, raport zakupów, wspólny raport VAT/JPK_V7M, zestawienie roczne oraz — przy aktywnym module Magazyn — raport magazynu i marży." }),
                    Section("Magazyn i marża", new[] { "Raport porównuje sprzedaż netto z kosztem własnym sprzedanych towarów. Koszt własny to historyczna wartość zakupu towaru zdjętego ze stanu, obliczona według średniej ceny magazynowej obowiązującej w chwili wydania. Różnica między sprzedażą netto a kosztem własnym jest marżą netto." },
                                              warning: "Marża magazynowa jest analizą handlową. Nie jest tym samym co dochód firmy — nie odejmuje pozostałych kosztów, takich jak czynsz, paliwo, usługi czy wynagrodzenia."),
                    Section("Raport sprzedaży", new[] { "Pokazuje dokumenty sprzedaży i ich wartości netto, VAT i brutto za wybrany okres." }),
                    Section("Raport zakupów", new[] { "Pokazuje wartości netto, VAT i brutto. Do sum podatkowych wchodzą zatwierdzone dokumenty w PLN; niezatwierdzone i walutowe są wyraźnie oddzielone." },
                                              warning: "Raport jest zestawieniem pomocniczym. Przed rozliczeniem sprawdź korekty, wyjątki i klasyfikację podatkową z księgowym."),
                    Section("Raport roczny", new[] { "Pokazuje każdy miesiąc w osobnym wierszu oraz sumę całego roku: sprzedaż, zatwierdzone zakupy w PLN, koszt podatkowy i pomocniczy bilans VAT. Można go wyświetlić albo zapisać jako PDF." })
                }
            },
            new HelpTopic
            {
                Key = "vat-jpk", Title = "VAT i JPK_V7M",
                Summary = "Czytelny raport VAT i techniczny plik XML dla księgowości.",
                Sections = new[] {
                    Section("Raport VAT PDF", new[] { "Łączy sprzedaż i zatwierdzone zakupy w PLN oraz pokazuje pomocniczy wynik: VAT należny minus VAT naliczony. Można go wyświetlić, zapisać i wydrukować." }),
                    Section("JPK_V7M", new[] { "JPK_V7M jest technicznym plikiem XML przeznaczonym do dalszej obsługi księgowej. Jest osobny od czytelnego raportu PDF." },
                                       warning: "Wyliczenie nie uwzględnia automatycznie wszystkich możliwych ulg, przeniesień, korekt i szczególnych procedur. Zweryfikuj wynik przed złożeniem deklaracji.")
                }
            },
            new HelpTopic
            {
                Key = "payments", Title = "Płatności i przypomnienia",
                Summary = "Kontrola terminów, oznaczanie zapłaty i wysyłanie przypomnień.",
                Sections = new[] {
                    Section("Status płatności", new[] { "Oznaczenie faktury jako zapłaconej służy lokalnej ewidencji i nie zmienia statusu dokumentu w KSeF." }),
                    Section("Przypomnienia", new[] { "Treść i odbiorcę sprawdź przed wysłaniem. Integracja Gmail wysyła wiadomość dopiero po działaniu użytkownika." })
                }
            },
            new HelpTopic
            {
                Key = "gmail", Title = "Wysyłanie przez Gmail",
                Summary = "Zakres dostępu Google i bezpieczne wysyłanie faktur.",
                Sections = new[] {
                    Section("Uprawnienia", new[] { "Integracja prosi o adres konta oraz gmail.send. Pozwala wysłać przygotowaną wiadomość w imieniu użytkownika; aplikacja nie potrzebuje czytania skrzynki, kontaktów ani Dysku Google." }),
                    Section("Odłączenie", new[] { "Dostęp można odłączyć w aplikacji i cofnąć na koncie Google. Po cofnięciu trzeba ponownie połączyć konto, aby wysyłać wiadomości." })
                }
            },
            new HelpTopic
            {
                Key = "settings", Title = "Ustawienia",
                Summary = "Firma, numeracja, KSeF, koszty, wysyłka i diagnostyka.",
                Sections = new[] {
                    Section("Ustawienia firmy", new[] { "Zmiany danych firmy wpływają na nowe dokumenty. Zawsze sprawdź NIP, adres, rachunek i numerację przed wystawieniem faktury." }),
                    Section("Ustawienia KSeF", new[] { "Środowisko, identyfikator firmy oraz wybrany token lub certyfikat muszą do siebie pasować. Po zmianie środowiska albo metody uwierzytelnienia sprawdź połączenie." }),
                    Section("Domyślne adnotacje", new[] { "W Ustawieniach możesz wskazać adnotacje automatycznie zaznaczane na nowych fakturach, między innymi metodę kasową P_16. Na formularzu pozostają one obok siebie, aby nie powiększać niepotrzebnie ekranu." },
                                                       warning: "Samo wpisanie słów „metoda kasowa” w Uwagach nie zastępuje pola P_16 w strukturze KSeF. Włącz właściwą adnotację, jeżeli ma zastosowanie do dokumentu."),
                    Section("Reguły kosztowe", new[] { "Domyślne kategorie i procenty przyspieszają klasyfikację, ale każdą podpowiedź można skorygować." })
                }
            },
            new HelpTopic
            {
                Key = "backup", Title = "Dane i kopie zapasowe",
                Summary = "Lokalne dokumenty, przenoszenie danych i odzyskiwanie po awarii.",
                Sections = new[] { Section("Kopie", new[] { "Wykonuj regularne kopie na innym nośniku lub w zaufanej usłudze. Sama kopia na tym samym dysku nie chroni przed jego awarią." }, bullets: new[] { "Zamknij aplikację przed ręcznym kopiowaniem całego katalogu danych.", "Okresowo sprawdzaj, czy kopię można odczytać.", "Chroń kopie, ponieważ mogą zawierać dane osobowe i handlowe." }) }
            },
            new HelpTopic
            {
                Key = "privacy", Title = "Prywatność i raporty błędów",
                Summary = "Jakie dane opuszczają komputer i kiedy wysyłana jest diagnostyka.",
                Sections = new[] {
                    Section("Raportowanie błędów", new[] { "Raport diagnostyczny jest wysyłany tylko wtedy, gdy użytkownik włączył tę opcję. Powinien zawierać dane techniczne potrzebne do ustalenia przyczyny, a nie treść faktur ani tokeny." }, warning: "Przed wysłaniem opisu błędu nie wpisuj haseł, tokenów KSeF ani innych sekretów."),
                    Section("Informacja o prywatności", new[] { "Pełna informacja o administratorze, celach i prawach użytkownika jest dostępna w aplikacji w informacji o prywatności." })
                }
            },
            new HelpTopic
            {
                Key = "updates", Title = "Aktualizacje i problemy",
                Summary = "Instalowanie nowej wersji i najczęstsze przeszkody.",
                Sections = new[] {
                    Section("Aktualizacja", new[] { "Przed instalacją zamknij wszystkie uruchomione aktualizacje oraz inne kopie instalatora. Aplikacja może wtedy bezpiecznie zastąpić wcześniej pobrany instalator." }),
                    Section("Gdy coś nie działa", bullets: new[] { "Zapisz dokument i uruchom aplikację ponownie.", "Sprawdź komunikat, środowisko KSeF i połączenie z internetem.", "Jeżeli błąd wraca, zgłoś go z opisem czynności, ale bez tokenów i poufnych danych." })
                }
            }
        };
    }
}
