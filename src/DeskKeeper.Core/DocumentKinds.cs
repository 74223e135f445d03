namespace DeskKeeper.Core;

using System.Text.RegularExpressions;

/// <summary>The document types <c>Clean sort</c> recognises when you ask for them by name.</summary>
public static class DocumentKinds
{
    public static readonly DocumentKind Invoice = new("Invoice", "Invoices", "an invoice");
    public static readonly DocumentKind Receipt = new("Receipt", "Receipts", "a receipt");
    public static readonly DocumentKind BankStatement = new("BankStatement", "Bank statements", "a bank statement");
    public static readonly DocumentKind Resume = new("Resume", "CVs", "a CV");
    public static readonly DocumentKind Payslip = new("Payslip", "Payslips", "a payslip");
    public static readonly DocumentKind TaxDocument = new("TaxDocument", "Tax documents", "a tax document");
    public static readonly DocumentKind Contract = new("Contract", "Contracts", "a contract");
    public static readonly DocumentKind Ticket = new("Ticket", "Tickets", "a ticket");

    /// <summary>
    /// Find returns the first match in this order, so the order decides which kind wins if a name
    /// or folder name is ever shared.
    /// </summary>
    public static IReadOnlyList<DocumentKind> All { get; } =
        [Invoice, Receipt, BankStatement, Resume, Payslip, TaxDocument, Contract, Ticket];

    /// <summary>The kind with this name or this folder name, or <c>null</c>.</summary>
    public static DocumentKind? Find(string? nameOrFolder) =>
        string.IsNullOrWhiteSpace(nameOrFolder)
            ? null
            : All.FirstOrDefault(k =>
                k.Name.Equals(nameOrFolder, StringComparison.OrdinalIgnoreCase) ||
                k.FolderName.Equals(nameOrFolder, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Whether <paramref name="name"/> looks like a document-kind folder - used so a document is
    /// never classified into one.
    /// </summary>
    public static bool IsFolderName(string name) =>
        All.Any(k => k.FolderName.Equals(name, StringComparison.OrdinalIgnoreCase));
}

/// <summary>
/// Works out what a document *is* from what is on it.
/// <para>
/// <c>Clean sort</c> files by extension, which is right about the format but says nothing about
/// the meaning. A PDF could be an invoice, a CV, a bank statement, or a tax form, and all four go
/// together in their own folder when a person is the one cleaning them up - four piles, not one
/// pile big enough to be useless. So before it puts a document anywhere it asks what the document
/// says it is.
/// </para>
/// <para>
/// This is a different job to the extension classifier, which this leaves exactly as it is. Two
/// things make it different. The first is that the input is sentences rather than a file name, so
/// what it is matching against is <em>words</em>: "invoice" has to mean the word, not the letters
/// appearing inside "Powerinvoices". The second is that it is scoring - there is rarely one
/// decisive word, so a document is classified by a handful of words that together are unmistakable
/// (an invoice number and a GST identifier; a "net pay" and a set of deductions).
/// </para>
/// </summary>
internal static class DocumentClassifier
{
    // A word that, on its own, is almost conclusive.
    private const int Strong = 3;

    // A supporting word - one you would expect, but that turns up elsewhere as well.
    private const int Weak = 1;

    // The document's own name is a very good hint - people name a PDF `invoice-march.pdf`. It is
    // not conclusive, because they name pictures of invoices that way too; it decides between two
    // kinds the text cannot, and is not enough by itself to file anything.
    private const int FileNameBonus = 2;

    // Below this a document stays where it is. "It looks vaguely like an invoice" is worth one
    // stray document given to the wrong place; it is not worth a document being lost.
    private const int MinimumScore = 5;

    // And where two kinds score this close together we do not choose between them - a letter that
    // mentions both a tax return and an invoice should not be guessed at.
    private const int MinimumLead = 2;

    /// <summary>
    /// The kind a document's words point at, or <c>null</c> if they do not point at one clearly
    /// enough.
    /// </summary>
    public static DocumentKindMatch? Classify(string text, string fileName)
    {
        // Underscores, hyphens and dots become spaces so a multi-word phrase can match a file
        // name, because each phrase's gaps only accept whitespace. For example,
        // "net-pay_march.pdf" becomes "net pay march" and matches "net pay".
        var stem = Path.GetFileNameWithoutExtension(fileName).Replace('_', ' ').Replace('-', ' ').Replace('.', ' ');

        // Only kinds with at least one hit get an entry, so an empty dictionary means no signal
        // matched anywhere.
        var scores = new Dictionary<DocumentKind, (int Total, List<(string Term, int Score)> Hits)>();

        foreach (var signal in Signals)
        {
            // A phrase can earn from both the text and the file name. A strong phrase found in
            // both gives 3 + 3 + 2 = 8.
            int earned = 0;

            // Each phrase is counted once. A word repeated a lot is not more evidence.
            if (text is not null && signal.Pattern.IsMatch(text)) earned += signal.Weight;
            // A strong phrase found only in the name scores 3 + 2 = 5, which reaches MinimumScore
            // on its own. A weak phrase found only in the name scores 1 + 2 = 3.
            if (signal.Pattern.IsMatch(stem)) earned += signal.Weight + FileNameBonus;

            // A miss adds nothing, so it must not create an entry. Otherwise a kind with a total
            // of zero could be ranked second and shrink the lead.
            if (earned == 0) continue;

            // The tuple holds the same list reference, so adding to hits updates the stored list.
            // The dictionary is written back only because the total is a value that has changed.
            var (total, hits) = scores.GetValueOrDefault(signal.Kind, (0, new List<(string, int)>()));
            hits.Add((signal.Term, earned));
            scores[signal.Kind] = (total + earned, hits);
        }

        // The sort is stable, so tied kinds keep their Signals order. A tie for first never wins
        // anyway, because its lead is 0.
        var ranked = scores.OrderByDescending(s => s.Value.Total).ToList();
        // If nothing matched or the best total is under 5, the document stays where it is.
        if (ranked.Count == 0 || ranked[0].Value.Total < MinimumScore) return null;

        // For example, Invoice 6 against Receipt 5 is a lead of 1, so the document is left
        // unfiled. Invoice 7 against Receipt 5 is filed as an invoice.
        if (ranked.Count > 1 && ranked[0].Value.Total - ranked[1].Value.Total < MinimumLead) return null;

        var winner = ranked[0];
        // Terms are listed highest-scoring first, and equal scores keep the order they were found
        // in.
        var signals = winner.Value.Hits.OrderByDescending(h => h.Score).Select(h => h.Term).ToList();

        return new DocumentKindMatch(winner.Key, winner.Value.Total, signals);
    }

    // Every phrase here was chosen because it is what the document *says about itself* - "net pay",
    // "invoice number", "curriculum vitae" - rather than a word a document about invoices would
    // happen to contain ("payment", "amount" and "date" turn up on receipts and letters too).
    //
    // `Invoice` includes the noun and the phrase "invoice number" - which is also the heading over
    // a printed invoice's box, and the value over a scanned one's. "tax invoice" is not in the
    // weak list because it already contains "invoice": a phrase is scored once, and listing it
    // twice is how one word's evidence gets counted double.
    private static readonly Signal[] Signals = Build(
        (DocumentKinds.Invoice,
            Strong: ["tax invoice", "invoice number", "invoice no", "invoice #", "invoice date", "gstin", "bill to",
                     "amount due", "proforma invoice"],
            Weak: ["invoice", "subtotal", "total due", "hsn", "sac", "cgst", "sgst", "igst", "unit price",
                   "payment terms", "vat number", "due date", "qty"]),

        (DocumentKinds.Receipt,
            Strong: ["receipt", "payment received", "payment successful", "thank you for your purchase", "paid via",
                     "upi ref", "order confirmation"],
            Weak: ["transaction id", "order id", "paid", "cash", "change due", "card ending", "merchant",
                   "order total", "amount paid"]),

        (DocumentKinds.BankStatement,
            Strong: ["account statement", "statement of account", "bank statement", "opening balance",
                     "closing balance", "ifsc"],
            Weak: ["withdrawal", "withdrawals", "deposit", "deposits", "balance", "account number", "a/c no",
                   "branch", "narration", "cheque", "neft", "imps", "rtgs"]),

        // A resume is almost entirely the words a resume uses - and people write its *section*
        // headings differently ("professional experience", "career objective", "references",
        // "internship"), so those are listed too, where they earn their keep without costing
        // anything - a heading that turns up in any other document is a heading nobody has noticed
        // yet, not a reason for this one to be an unrecognisable document.
        (DocumentKinds.Resume,
            Strong: ["curriculum vitae", "resume", "work experience", "professional experience",
                     "professional summary", "career objective"],
            Weak: ["education", "skills", "linkedin", "projects", "certifications", "internship", "references",
                   "b.tech", "bachelor", "university", "hobbies"]),

        (DocumentKinds.Payslip,
            Strong: ["payslip", "pay slip", "salary slip", "net pay", "gross earnings", "earnings and deductions",
                     "salary statement"],
            Weak: ["basic salary", "hra", "provident fund", "esi", "professional tax", "take home", "employee id",
                   "pay period", "deductions", "lop"]),

        (DocumentKinds.TaxDocument,
            Strong: ["form 16", "income tax return", "form 26as", "assessment year", "acknowledgement number",
                     "form w-2", "form 1099"],
            Weak: ["tds", "tax deducted", "income tax department", "financial year", "pan", "itr", "taxable income", "tax payable"]),

        (DocumentKinds.Contract,
            Strong: ["this agreement", "hereinafter referred to as", "in witness whereof", "non-disclosure agreement",
                     "terms and conditions of this", "service agreement", "rental agreement"],
            Weak: ["agreement", "party", "parties", "clause", "termination", "governing law", "effective date", "witness", "indemnify"]),

        (DocumentKinds.Ticket,
            Strong: ["boarding pass", "e-ticket", "electronic ticket", "pnr", "booking reference", "itinerary"],
            Weak: ["flight", "seat", "gate", "departure", "arrival", "passenger", "coach", "berth", "train no", "platform"]));

    /// <summary>
    /// Every strong phrase of a kind comes before its weak ones, and kinds keep the order given.
    /// That order is the order in which hits are collected.
    /// </summary>
    private static Signal[] Build(
        params (DocumentKind Kind, string[] Strong, string[] Weak)[] kinds) =>
        kinds.SelectMany(k => k.Strong.Select(t => Create(k.Kind, t, Strong))
            .Concat(k.Weak.Select(t => Create(k.Kind, t, Weak)))).ToArray();

    /// <summary>
    /// Terms are split on single spaces only, so a term must not contain tabs or doubled spaces.
    /// </summary>
    private static Signal Create(DocumentKind kind, string term, int weight)
    {
        // Whole words and whole phrases only, and a phrase's own spacing is not contractual -
        // "form  26AS" and "form 26AS" are the same thing. A `\s` per gap stops that mattering. A
        // hyphen or dot in a term also takes a space, which is what a file name's hyphens and dots
        // become, so "e-ticket" is found in "e-ticket_goa.pdf".
        var pattern = string.Join(@"\s+", term.Split(' ').Select(w => Regex.Escape(w).Replace("-", @"[-\s]").Replace(@"\.", @"[.\s]")));

        // `(?<![\p{L}\p{N}])`, not `\b`: the word can end in punctuation ("invoice no"), and `\b`
        // sees no boundary between a space and one of those, so it would refuse a match it should
        // make. Requiring that no *letter or digit* sits next to it gives both directions what they
        // need: "invoice" is found in "invoice #", and `pan` does not fire inside "expanded". A term
        // that ends in punctuation needs no check after it: "invoice #" is found in "invoice #4711".
        var regex = new Regex(@"(?<![\p{L}\p{N}])" + pattern + (char.IsLetterOrDigit(term[^1]) ? @"(?![\p{L}\p{N}])" : ""),
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        // Each pattern is compiled once, when the Signals array is built, and is reused for every
        // document.
        return new Signal(kind, term, weight, regex);
    }

    /// <summary>
    /// Term is kept alongside the pattern so the match can report which phrases it was based on.
    /// </summary>
    private sealed record Signal(DocumentKind Kind, string Term, int Weight, Regex Pattern);
}
