/*
 * Builds a flat, right-docked button whose click toggles the assistant chat for its hosting form,
 * passing along the document-scope callback.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using static ObriTro.Db;
namespace ObriTro;
public static class AsistenUi {
   public static Button CreateButton(Func<IEnumerable<DocRec>> scope, string? text = null) {
      var b=new Button{Text=text??"🤖 ASISTEN SKEMA, BOARDVIEW & DATASHEET",Dock=DockStyle.Right,AutoSize=false,Width=300,Height=30,FlatStyle=FlatStyle.Flat,Cursor=Cursors.Hand,ForeColor=Color.Black,BackColor=Color.FromArgb(150,210,255),Font=new Font("Segoe UI",8.5f,FontStyle.Bold)};
      b.FlatAppearance.BorderSize=0;
      // The form is looked up on each click rather than at creation, because the new button has no
      // parent until the caller adds it.
      b.Click+=(_,_)=>AsistenChat.Toggle(b.FindForm(),scope);
      return b;
   }
}
