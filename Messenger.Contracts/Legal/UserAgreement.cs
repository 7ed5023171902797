/*
 * Defines the user agreement as constants plus an ordered list of sections, and derives from them
 * one canonical text and its SHA-256 hash. At type initialization BuildCanonicalText joins the
 * header fields and every section into a newline-separated string, and Hash is then computed from
 * that string. Any change to a constant, a heading, a paragraph or their order therefore changes
 * Hash, even if Version stays the same.
 */
using System.Security.Cryptography;
using System.Text;

namespace Messenger.Contracts.Legal;

public static class UserAgreement
{
    /// <summary>
    /// Written together with Version on the second line of the canonical text, for example
    /// "user-agreement 1.1".
    /// </summary>
    public const string DocumentType = "user-agreement";
    public const string Version = "1.1";
    public const string Title = "Пользовательское соглашение Elchat";
    /// <summary>
    /// Formatted as yyyy-MM-dd with the invariant culture in the canonical text, so the hash does
    /// not depend on the culture settings of the machine.
    /// </summary>
    public static readonly DateOnly EffectiveFrom = new(2026, 9, 18);

    public const string ConsentStatement = "Я принимаю Пользовательское соглашение и согласен на обработку персональных данных на его условиях.";

    /// <summary>
    /// Must stay declared above CanonicalText: static initializers run in source order, and
    /// BuildCanonicalText would otherwise enumerate a null Sections and throw during type
    /// initialization. The array order is the order of sections in the text.
    /// </summary>
    public static IReadOnlyList<LegalSection> Sections { get; } = new[]
    {
        new LegalSection("1. О сервисе", new[]
        {
            "Elchat — мессенджер для работы: чаты, звонки и файлы на сервере организации, которая даёт вам доступ (далее — Оператор).",
            "Регистрируясь, вы принимаете это соглашение. Если какое-то условие вам не подходит, не регистрируйтесь.",
        }),
        new LegalSection("2. Учётная запись", new[]
        {
            "Вход — по номеру телефона. Подтверждение приходит кодом в SMS или сообщением в Telegram или WhatsApp. Номер должен принадлежать вам.",
            "Код и доступ к учётной записи никому не передавайте: всё, что сделано под вашей учётной записью, считается сделанным вами.",
            "Потеряли телефон или подозреваете, что в учётную запись зашёл кто-то другой — сразу сообщите Оператору.",
            "Оператор может заблокировать учётную запись при увольнении, нарушении этих условий или по законному требованию государственного органа.",
        }),
        new LegalSection("3. Какие данные обрабатываются и зачем", new[]
        {
            "Номер телефона, имя и фото профиля; идентификатор Telegram или WhatsApp, если вы входили через них; сведения от Оператора о подразделении и должности; сведения об устройстве и версии приложения; сообщения, файлы и данные о звонках; журналы входа и действий.",
            "Данные нужны, чтобы сервис работал, был защищён и отвечал требованиям Закона Кыргызской Республики «Об информации персонального характера». Решения, которые влияют на вас, не принимаются автоматически, без участия человека.",
        }),
        new LegalSection("4. Переписка", new[]
        {
            "Сервис предназначен для рабочего общения. Сообщения хранятся на сервере Оператора и не защищены сквозным шифрованием.",
            "Уполномоченные сотрудники Оператора могут получить доступ к переписке в случаях, предусмотренных его внутренними правилами и законом. Каждый такой доступ записывается в журнал.",
            "Удалённое вами сообщение исчезает из переписки; запись о том, что оно было отправлено, сохраняется.",
        }),
        new LegalSection("5. Корпоративные устройства", new[]
        {
            "Если Оператор выдал вам устройство и вы поставили его на учёт в приложении, Оператор может удалённо завершить сеанс, заблокировать приложение, стереть его данные и получать геопозицию устройства.",
            "Геопозиция отправляется только с устройств на учёте, только с разрешения операционной системы и по правилам, которые видны в приложении. С личных устройств она не собирается. Личные данные вне приложения не затрагиваются.",
        }),
        new LegalSection("6. Хранение и передача данных", new[]
        {
            "Переписка и файлы хранятся столько, сколько установил Оператор; сырые точки геопозиции — по умолчанию 30 дней.",
            "Данные не продаются и не передаются для рекламы. Они могут передаваться поставщикам инфраструктуры и связи — в объёме, нужном для работы сервиса, и государственным органам — по законному запросу.",
        }),
        new LegalSection("7. Ваши права", new[]
        {
            "Вы можете узнать, какие ваши данные обрабатываются, потребовать их исправить или удалить, отозвать согласие и обжаловать действия Оператора в уполномоченном органе или суде.",
            "Отзыв согласия означает прекращение использования сервиса. Журналы, которые Оператор обязан хранить по закону, не удаляются.",
        }),
        new LegalSection("8. Чего делать нельзя", new[]
        {
            "Передавать доступ третьим лицам, отключать средства управления корпоративным устройством, рассылать спам и запрещённые законом материалы, загружать вредоносные файлы, мешать работе сервиса.",
            "Нарушение — основание для блокировки учётной записи и отзыва устройства.",
        }),
        new LegalSection("9. Ответственность и изменения", new[]
        {
            "Сервис предоставляется «как есть». Оператор поддерживает его работу в разумных пределах и может проводить технические работы; он не отвечает за сбои сетей связи и устройств пользователя и за последствия нарушения этих условий.",
            "Новая редакция соглашения получает новую версию, и при входе её нужно принять. Прежние согласия хранятся с указанием версии и даты.",
            "Применяется законодательство Кыргызской Республики. Споры рассматриваются в суде по месту нахождения Оператора.",
        }),
        new LegalSection("10. Оператор и контакты", new[]
        {
            "Реквизиты Оператора и адрес для обращений по персональным данным опубликованы на сайте operator-info.example.",
        }),
    };

    // Канонический текст собирается из Sections и нигде отдельно не хранится.
    static string BuildCanonicalText()
    {
        var b = new StringBuilder();
        // The header is four lines: Title, then DocumentType and Version joined by one space, then
        // the date, then ConsentStatement. Each line ends in '\n' and no '\r' is written, so the
        // bytes are the same on every platform.
        b.Append(Title).Append('\n')
         .Append(DocumentType).Append(' ').Append(Version).Append('\n')
         .Append(EffectiveFrom.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture)).Append('\n')
         .Append(ConsentStatement).Append('\n');
        foreach (var section in Sections)
        {
            // The leading '\n' follows the previous line's terminator, which leaves one blank line
            // before each heading, including the first one.
            b.Append('\n').Append(section.Heading).Append('\n');
            // Every paragraph ends with '\n', so the text always ends in a newline. Nothing is
            // trimmed, so a trailing space in a paragraph changes the hash.
            foreach (var paragraph in section.Paragraphs) b.Append(paragraph).Append('\n');
        }
        return b.ToString();
    }

    /// <summary>
    /// Computed once when the type is initialized. It must be declared before Hash for the same
    /// source-order reason as Sections.
    /// </summary>
    public static string CanonicalText { get; } = BuildCanonicalText();

    /// <summary>
    /// Takes the SHA-256 of the UTF-8 bytes. Convert.ToHexString returns 64 uppercase characters,
    /// which are lowered here to give 64 lowercase hex digits.
    /// </summary>
    public static string Hash { get; } = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(CanonicalText))).ToLowerInvariant();
}
