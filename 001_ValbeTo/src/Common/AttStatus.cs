/*
 * Holds the outcome of handling one attachment: its name, case, attachment and ppa ids, and a
 * signature status. Setting status also updates the text description and the success flag.
 * generateInfo turns all of this into one line of text for logs.
 */
using System;
using System.Text;

namespace ValbeTo.Common;

public class AttStatus
{
    public string name = "<Not set>";
    public bool successBool = true;
    public string statusDescription = SignatureStatus.Signed.ToString();
    public int attId;
    public int caseId;
    public int ppaId;
    
    private SignatureStatus statusPriv;

    /// <summary>
    /// The setter keeps statusDescription and successBool in step with the status. Writing those
    /// two fields directly skips this. The defaults match an untouched status, because Signed is
    /// value 0.
    /// </summary>
    public SignatureStatus status
    {
        get => statusPriv;
        set
        {
            statusPriv = value;
            statusDescription = Enum.GetName(typeof(SignatureStatus), value) ?? value.ToString();
            successBool = (value == SignatureStatus.Signed);
        }
    }

    /// <summary>
    /// Builds a line like "File name:a.pdf successBool:True status:Signed caseId:3 attId:7
    /// ppaId:0".
    /// </summary>
    public string generateInfo()
    {
        StringBuilder info = new StringBuilder("File name:");
        info.Append(this.name);
        info.Append(" successBool:");
        info.Append(successBool.ToString());
        info.Append(" status:");
        info.Append(Enum.GetName(typeof(SignatureStatus), this.status));
        info.Append(" caseId:");
        info.Append(this.caseId);
        info.Append(" attId:");
        info.Append(this.attId);
        info.Append(" ppaId:");
        info.Append(this.ppaId);
        return info.ToString();
    }
}
