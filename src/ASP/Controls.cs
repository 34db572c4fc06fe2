using System.Web.UI;
using System.Web.UI.WebControls;

namespace FTWebControl {
    /// <summary>
    /// These add no members, so they act as the base Button and Label.
    /// </summary>
    public class FTWebButton : Button {
    }

    public class FTWebLabel : Label {
    }
}

public class UserControls_FooterMUC : UserControl {
}

namespace ASP {
    // The application class that Login.cs names; the site has no Global.asax of its own.
    public class global_asax : System.Web.HttpApplication {
    }
}
