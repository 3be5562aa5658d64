/*
 * Shows a small centred dialog, without a control box, saying archiving stops after the current
 * document.
 */
using System.Windows.Forms;

namespace BraviVel {
    // *******************************************************************************
    public partial class formClosing : Form {
        // *******************************************************************************
        public formClosing() {
            InitializeComponent();
        }
    }
}
