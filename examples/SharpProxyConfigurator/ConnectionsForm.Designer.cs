namespace SharpProxyService
{
    partial class ConnectionsForm
    {
        public System.Windows.Forms.ListView List;

        private void InitializeComponent()
        {
            this.List = new System.Windows.Forms.ListView();
            this.SuspendLayout();
            // 
            // List
            // 
            this.List.Columns.Add("Client IP", 100);
            this.List.Columns.Add("User", 70);
            this.List.Columns.Add("Method", 70);
            this.List.Columns.Add("URL", 250);
            this.List.Columns.Add("Bytes up", 70);
            this.List.Columns.Add("Bytes down", 80);
            this.List.Columns.Add("Speed limit", 80);
            this.List.Columns.Add("Content type", 100);
            this.List.Dock = System.Windows.Forms.DockStyle.Fill;
            this.List.Name = "List";
            this.List.View = System.Windows.Forms.View.Details;
            // 
            // ConnectionsForm
            // 
            this.ClientSize = new System.Drawing.Size(820, 300);
            this.Controls.Add(this.List);
            this.Name = "ConnectionsForm";
            this.Text = "Connections";
            this.ResumeLayout(false);
        }
    }
}
