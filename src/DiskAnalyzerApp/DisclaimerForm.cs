/*
 * Shows a fixed-size, centred dialog with a scrolling, read-only license text above a single
 * accept button. The button carries DialogResult.OK, so a caller using ShowDialog gets OK when the
 * user accepts. Closing the window with the title-bar close box gives Cancel instead.
 */
using System.Drawing;
using System.Windows.Forms;

namespace DiskAnalyzerApp
{
    public class DisclaimerForm : Form
    {
        /// <summary>
        /// All layout is done here in code with fixed pixel values. The text box and button are
        /// locals, reachable afterwards only through the form's control collection and the Load
        /// handler.
        /// </summary>
        public DisclaimerForm()
        {
            this.Text = "Disclaimer e Accordo di Licenza";
            // These set the outer window size, borders and title bar included. The controls below
            // are placed from ClientSize, the area inside the borders, not from these figures.
            this.Width = 800;
            this.Height = 600;
            this.StartPosition = FormStartPosition.CenterScreen;
            // A fixed dialog border with no maximize or minimize box keeps the window at the size
            // the hard-coded layout below assumes.
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;

            // Creiamo una RichTextBox read-only per il testo
            RichTextBox txtDisclaimer = new RichTextBox
            {
                Multiline = true,
                ReadOnly = true,
                ScrollBars = RichTextBoxScrollBars.Vertical,
                Width = this.ClientSize.Width - 20,
                Height = this.ClientSize.Height - 80,
                Location = new Point(10, 10),
                Text = @"DISCLAIMER E ACCORDO DI LICENZA
LEGGERE ATTENTAMENTE PRIMA DELL'UTILIZZO DEL SOFTWARE

Il presente software (di seguito ""il Software"") viene fornito ""così com'è"" e ""come disponibile"", senza garanzie di alcun tipo, esplicite o implicite. L'utilizzo del Software è a proprio rischio e pericolo.

1. LIMITAZIONE DI RESPONSABILITÀ
Lo sviluppatore del Software declina espressamente qualsiasi responsabilità per:
a) Perdita di dati, diretta o indiretta, derivante dall'uso del Software;
b) Danni al sistema operativo o all'hardware;
c) Interruzioni dell'attività lavorativa;
d) Qualsiasi altro danno materiale o immateriale causato dall'utilizzo o dall'impossibilità di utilizzo del Software.

2. RICONOSCIMENTO DEI RISCHI
Utilizzando il Software, l'utente riconosce e accetta che:
a) L'eliminazione dei file è un'operazione irreversibile;
b) È sua responsabilità esclusiva effettuare backup dei dati prima dell'utilizzo;
c) Il Software potrebbe identificare erroneamente alcuni file come duplicati;
d) La decisione finale sull'eliminazione dei file spetta esclusivamente all'utente.

3. PROPRIETÀ INTELLETTUALE
Il Software è protetto da copyright e altre leggi sulla proprietà intellettuale. L'utente non può:
a) Decompilare o effettuare reverse engineering del Software;
b) Modificare, adattare o creare opere derivative;
c) Rimuovere o alterare le note di copyright e altri identificativi di proprietà;
d) Redistribuire il Software senza autorizzazione scritta.

4. RACCOLTA DATI
Il Software non raccoglie né trasmette alcun dato personale dell'utente.

5. AGGIORNAMENTI
Lo sviluppatore non ha alcun obbligo di:
a) Fornire aggiornamenti o supporto tecnico;
b) Correggere bug o malfunzionamenti;
c) Mantenere la compatibilità con versioni future dei sistemi operativi.

6. RISOLUZIONE
Lo sviluppatore si riserva il diritto di:
a) Modificare o interrompere il Software in qualsiasi momento;
b) Revocare la licenza in caso di violazione dei termini.

7. LEGGE APPLICABILE
Questo accordo è regolato dalle leggi italiane. Qualsiasi controversia sarà di competenza esclusiva del foro di [inserire foro competente].

8. ACCETTAZIONE
L'installazione e l'utilizzo del Software costituiscono accettazione integrale di questo disclaimer e accordo di licenza.

© 2025 - Marco Bianchi. Tutti i diritti riservati.",
                Font = new Font("Segoe UI", 9.75f),
                BackColor = Color.White,
                HideSelection = false
            };
            
            // Posizioniamo il cursore all'inizio del testo
            txtDisclaimer.SelectionStart = 0;
            txtDisclaimer.SelectionLength = 0;

            // Creiamo il pulsante di accettazione
            Button acceptButton = new Button
            {
                Text = "Accetto",
                DialogResult = DialogResult.OK,
                Width = 100,
                Height = 30,
                Location = new Point(
                    (this.ClientSize.Width - 100) / 2,
                    this.ClientSize.Height - 50)
            };

            // Aggiungiamo gli elementi al form
            this.Controls.Add(txtDisclaimer);
            // The text box is added before the button, so it gets the lower tab index; the Load
            // handler below decides which control starts with focus.
            this.Controls.Add(acceptButton);
            // Enter activates this button while focus is on a control that does not handle Enter
            // itself, closing a modal dialog with OK.
            this.AcceptButton = acceptButton;

            // Gestiamo l'evento Load per assicurarci che il pulsante abbia il focus
            this.Load += (s, e) => {
                // Focus only succeeds once the control can be shown, so it is called from Load,
                // which runs just before the form first appears, and not from the constructor.
                acceptButton.Focus();
            };
        }
    }
} 
