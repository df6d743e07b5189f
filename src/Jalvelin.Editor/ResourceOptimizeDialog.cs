/*
 * Builds five modal WinForms dialogs that gather settings for batch work on image resource files:
 * optimizing, composing, deleting, moving coordinates and converting formats. Each constructor
 * lays out its controls with the DialogUi helpers or with explicit bounds. The caller reads the
 * choices back through read-only properties, which compute their result from the control state at
 * the moment they are read. The compose and convert dialogs restore remembered file paths from
 * DialogPathCache when they are built. They write those paths back in OnFormClosing only when the
 * dialog closes with OK, and the compose dialog also refuses an OK close until a source and an
 * output path are given.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace Jalvelin.Editor
{
    internal sealed class ResourceOptimizeDialog:Form
    {
        private readonly RadioButton removeBlack;
        private readonly RadioButton scale;
        private readonly ComboBox scope;
        private readonly NumericUpDown percent;
        private readonly CheckBox adjustCoordinates;
        private readonly NumericUpDown start, end;
        public ResourceOptimizeMode Mode => scale.Checked ? ResourceOptimizeMode.Scale : removeBlack.Checked ? ResourceOptimizeMode.RemoveBlackBorder : ResourceOptimizeMode.FixBlackBorder;
        /// <summary>
        /// The scope combo is only meaningful for black-border removal, so index 1 is ignored
        /// unless that radio is checked.
        /// </summary>
        public bool OuterEdgeOnly => removeBlack.Checked && scope.SelectedIndex == 1;
        /// <summary>
        /// The NumericUpDown limits the value to 10–500, so the cast cannot overflow.
        /// </summary>
        public int ScalePercent => (int)percent.Value;
        public bool AdjustCoordinates => adjustCoordinates.Checked;
        public int StartIndex => (int)start.Value;
        public int EndIndex => (int)end.Value;
        public ResourceOptimizeDialog(int count,int selected)
        {
            DialogUi.Configure(this,"批量优化资源",430,250);
            var resource=new GroupBox{Text="优化类型",Left=8,Top=8,Width=414,Height=126};
            removeBlack=DialogUi.Radio(resource,"去除黑边",14,25,true);
            scope=new ComboBox{Left=132,Top=21,Width=108,DropDownStyle=ComboBoxStyle.DropDownList};
            scope.Items.AddRange(new object[]{"全部去除","仅外边缘"});scope.SelectedIndex=0;resource.Controls.Add(scope);
            scale=DialogUi.Radio(resource,"缩放图片，比例",14,55,false);
            percent=new NumericUpDown{Left=145,Top=51,Width=74,Minimum=10,Maximum=500,Value=80,TextAlign=HorizontalAlignment.Right};resource.Controls.Add(percent);
            resource.Controls.Add(new Label{Text="%",Left=225,Top=51,Width=20,Height=22,TextAlign=ContentAlignment.MiddleLeft});
            adjustCoordinates=new CheckBox{Text="修复坐标",Left=270,Top=51,Width=100,Height=22,TextAlign=ContentAlignment.MiddleLeft};resource.Controls.Add(adjustCoordinates);
            DialogUi.Radio(resource,"根据坐标补全内观和背包中物品特效定位黑边",14,86,false);
            Controls.Add(resource);
            // Radio buttons in the same group box uncheck each other, so this handler fires
            // whenever scale gains or loses the check. It keeps the percent box and the coordinate
            // checkbox usable only while scaling is the chosen mode.
            scale.CheckedChanged+=delegate{percent.Enabled=adjustCoordinates.Enabled=scale.Checked;};
            // Scale starts unchecked and the handler has not fired yet, so both controls must be
            // disabled by hand to match the initial state.
            percent.Enabled=adjustCoordinates.Enabled=false;
            var range=new GroupBox{Text="优化编号",Left=8,Top=140,Width=414,Height=58};
            const int offset=0;
            start=DialogUi.Number(range,96,23,84,offset);
            // The end box defaults to the last index. For example, count 10 gives 9, while count 0
            // gives Max(0,-1)=0 so the box never starts negative.
            end=DialogUi.Number(range,310,23,88,Math.Max(offset,count-1));
            range.Controls.Add(new Label{Text="起始编号:",Left=14,Top=23,Width=76,Height=22,TextAlign=ContentAlignment.MiddleLeft});
            range.Controls.Add(new Label{Text="结束编号:",Left=226,Top=23,Width=76,Height=22,TextAlign=ContentAlignment.MiddleLeft});
            Controls.Add(range);
            DialogUi.Buttons(this,234,342,210,"确认(&O)");
        }
    }

    internal sealed class ResourceComposeDialog:Form
    {
        private readonly TextBox[] sources=new TextBox[5];
        private readonly TextBox output=new();
        private readonly TextBox password=new();
        private readonly ComboBox variant=new();
        private readonly RadioButton compressImages=new();
        private readonly RadioButton uncompressedImages=new();
        /// <summary>
        /// This is a lazy iterator, so it re-reads the text boxes on every enumeration. Blank slots
        /// are skipped and the rest are trimmed, so the slot position is lost. For example, if only
        /// the second and fifth boxes are filled, it yields two paths.
        /// </summary>
        public IEnumerable<string> SourcePaths
        {
            get
            {
                foreach(var source in sources)
                    if(!string.IsNullOrWhiteSpace(source.Text))yield return source.Text.Trim();
            }
        }
        public string OutputPath=>output.Text.Trim();
        public string Password=>password.Text;
        /// <summary>
        /// Reports the text of the selected entry in the format-variant combo.
        /// </summary>
        public string Variant=>Convert.ToString(variant.SelectedItem)??"JalveLin";
        public bool CompressImages=>compressImages.Checked;
        public ResourceComposeDialog()
        {
            DialogUi.Configure(this,"资源合成",410,390);
            var source=new GroupBox{Text="原资源文件（可任意搭配合成）",Left=8,Top=8,Width=394,Height=168};
            var labels=new[]{"人物/怪物:","武器文件:","发型文件:","翅膀文件:","影子文件:"};
            for(int i=0;i<sources.Length;i++)
            {
                // Copies the loop index because a C# for-loop variable is shared across
                // iterations. Without the copy, every browse handler would see the final value 5
                // and index past the end of sources.
                int row=i;
                source.Controls.Add(new Label{Text=labels[i],Left=12,Top=27+i*27,Width=68});
                sources[i]=new TextBox{Left=108,Top=22+i*27,Width=244};
                source.Controls.Add(sources[i]);
                // Each slot has its own cache key, the same key that BrowseSource and
                // OnFormClosing use, so a remembered path returns to the slot it came from.
                DialogPathCache.Restore(sources[i],"ResourceCompose.Source"+i.ToString());
                var browse=new Button{Text="...",Left=357,Top=21+i*27,Width=27,Height=23};
                browse.Click+=delegate{BrowseSource(row);};source.Controls.Add(browse);
            }
            Controls.Add(source);
            var options=new GroupBox{Text="新文件选项",Left=8,Top=182,Width=394,Height=96};
            options.Controls.Add(new Label{Text="文件格式:",Left=12,Top=26,AutoSize=true});
            var format=new ComboBox{Left=76,Top=21,Width=62,DropDownStyle=ComboBoxStyle.DropDownList};format.Items.Add("PAK");format.SelectedIndex=0;options.Controls.Add(format);
            variant.Left=144;variant.Top=21;variant.Width=132;variant.DropDownWidth=150;variant.DropDownStyle=ComboBoxStyle.DropDownList;
            variant.Items.AddRange(new object[]{"JalveLin","GEE/V8/翎风","LZ/LEG3.0","KSF/361/APPLE","VVGAME"});variant.SelectedIndex=0;
            // Any variant other than the first and last entries locks the password. For example,
            // picking the third entry resets the password to the default text and disables the
            // box. Picking the last entry also resets the text but leaves it editable, and picking
            // the first leaves the text unchanged.
            variant.SelectedIndexChanged+=delegate
            {
                bool locked=Variant!="JalveLin"&&Variant!="VVGAME";
                if(Variant=="VVGAME"||locked)password.Text="JalveLin";
                password.Enabled=!locked;
            };
            options.Controls.Add(variant);
            options.Controls.Add(new Label{Text="图像格式:",Left=12,Top=53,AutoSize=true});
            // The image-format combo is disabled and has a single entry, so it only displays the
            // fixed format.
            var imageFormat=new ComboBox{Left=76,Top=48,Width=168,DropDownStyle=ComboBoxStyle.DropDownList,Enabled=false};
            imageFormat.Items.Add("8Bit");imageFormat.SelectedIndex=0;options.Controls.Add(imageFormat);
            options.Controls.Add(new Label{Text="文件密码:",Left=12,Top=79,AutoSize=true});
            password.SetBounds(76,73,168,21);
            password.Text="JalveLin";
            options.Controls.Add(password);
            var compression=new GroupBox{Text="是否压缩",Left=256,Top=13,Width=128,Height=72};
            compressImages.Text="压缩";compressImages.SetBounds(12,20,52,22);compressImages.Checked=true;compression.Controls.Add(compressImages);
            uncompressedImages.Text="不压缩";uncompressedImages.SetBounds(64,20,60,22);compression.Controls.Add(uncompressedImages);
            options.Controls.Add(compression);
            Controls.Add(options);
            var output=new GroupBox{Text="合成新文件",Left=8,Top=284,Width=394,Height=54};
            output.Controls.Add(new Label{Text="文件位置:",Left=12,Top=25,AutoSize=true});
            // The local GroupBox named output hides the output field, so this.output is needed to
            // reach the path text box.
            this.output.SetBounds(76,20,270,21);output.Controls.Add(this.output);
            var browseOut=new Button{Text="...",Left=352,Top=19,Width=27,Height=23};browseOut.Click+=BrowseOutput;output.Controls.Add(browseOut);
            Controls.Add(output);
            DialogPathCache.Restore(this.output,"ResourceCompose.OutputFile");
            Controls.Add(new Button{Text="合成(&M)",Left=240,Top=346,Width=76,Height=25,DialogResult=DialogResult.OK});
            Controls.Add(new Button{Text="取消(&C)",Left=326,Top=346,Width=76,Height=25,DialogResult=DialogResult.Cancel});
            // These casts rely on the OK and Cancel buttons being the last two controls added to
            // the form. Adding any control after them would make these lines pick the wrong
            // controls or throw.
            AcceptButton=(Button)Controls[Controls.Count-2];CancelButton=(Button)Controls[Controls.Count-1];
        }
        private void BrowseSource(int index)
        {
            // Uses the same per-slot key as the restore step, so the picker opens near that slot's
            // last path.
            var path=DialogPathCache.SelectOpenFile(this,"ResourceCompose.Source"+index.ToString(),"PAK/JPK 文件 (*.pak;*.jpk)|*.pak;*.jpk","选择源资源文件");
            // A null path means the file picker was cancelled, so the slot keeps its current text.
            if(path!=null)sources[index].Text=path;
        }
        private void BrowseOutput(object? sender,EventArgs e)
        {
            var path=DialogPathCache.SelectSaveFile(this,"ResourceCompose.OutputFile","PAK 文件 (*.pak)|*.pak","pak","选择合成文件位置");
            if(path!=null)output.Text=path;
        }
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Only an OK close is validated. Cancel or the window's close box always goes through,
            // even with empty fields.
            if(DialogResult==DialogResult.OK&&(!SourcePaths.Any()||string.IsNullOrWhiteSpace(OutputPath)))
            {
                MessageBox.Show(this,"请至少选择一个源资源文件，并指定合成文件位置。","资源合成",MessageBoxButtons.OK,MessageBoxIcon.Information);
                // Setting Cancel keeps the dialog open so the user can fill in the missing fields.
                // Returning here also skips saving paths that failed validation.
                e.Cancel=true;return;
            }
            if(DialogResult==DialogResult.OK)
            {
                // Saves only the filled slots, so a blank slot does not erase that slot's earlier
                // remembered path.
                for(int i=0;i<sources.Length;i++)
                    if(!string.IsNullOrWhiteSpace(sources[i].Text))DialogPathCache.Set("ResourceCompose.Source"+i.ToString(),sources[i].Text);
                DialogPathCache.Set("ResourceCompose.OutputFile",OutputPath);
            }
            base.OnFormClosing(e);
        }
    }

    internal sealed class DeleteRangeDialog:Form
    {
        private readonly NumericUpDown start,end;
        private readonly RadioButton remove;
        public int StartIndex=>(int)start.Value;
        public int EndIndex=>(int)end.Value;
        /// <summary>
        /// Chooses between removing the entries outright and the second option, which keeps each
        /// slot and swaps in an empty image.
        /// </summary>
        public DeleteMode Mode=>remove.Checked?DeleteMode.Remove:DeleteMode.ReplaceWithEmpty;
        public DeleteRangeDialog(int count,int selected,int selectedCount=1)
        {
            DialogUi.Configure(this,"批量删除",274,152);
            var range=new GroupBox{Text=selectedCount>1?"当前多选（"+selectedCount.ToString()+" 张）":"图片编号",Left=8,Top=8,Width=137,Height=81};
            // A negative selected value is treated as no selection and starts both boxes at 0.
            var initial=selected>=0?selected:0;
            start=DialogUi.Number(range,64,22,65,initial);
            end=DialogUi.Number(range,64,46,65,initial);
            DialogUi.LabelBefore(range,"起始编号:",8,27,start,22,8);
            DialogUi.LabelBefore(range,"结束编号:",8,51,end,46,8);
            Controls.Add(range);
            // With a multi-selection the group title shows the count and the range boxes are
            // locked. The caller still gets their initial values from StartIndex and EndIndex.
            if(selectedCount>1){start.Enabled=false;end.Enabled=false;}
            var types=new GroupBox{Text="删除方式",Left=160,Top=8,Width=105,Height=81};
            remove=DialogUi.Radio(types,"彻底删除",8,24,true);
            DialogUi.Radio(types,"空图片代替",8,48,false);
            Controls.Add(types);
            DialogUi.Buttons(this,56,152,102,"确定");
        }
    }

    internal sealed class CoordinateDialog:Form
    {
        private readonly NumericUpDown start,end,x,y;
        private readonly ComboBox mode=new();
        public int StartIndex => (int)start.Value;
        public int EndIndex => (int)end.Value;
        /// <summary>
        /// Index 0 sets the coordinates to the given values; index 1 adds them to the existing
        /// coordinates as an offset.
        /// </summary>
        public bool Relative => mode.SelectedIndex==1;
        public short XValue => (short)x.Value;
        public short YValue => (short)y.Value;
        /// <summary>
        /// Builds a one-item range: count 1 and selected 0 give start and end both fixed at 0.
        /// </summary>
        public CoordinateDialog(short xValue,short yValue):this(1,0,xValue,yValue,1){}
        public CoordinateDialog(int count,int selected,short xValue,short yValue,int selectedCount)
        {
            DialogUi.Configure(this,"批量调整坐标",410,205);
            // Clamps the preselected index into the valid range. For example, count 10 with
            // selected 15 gives first 9, and selected -1 gives 0. An empty list (count 0) still
            // gives a range of 0..0.
            int last=Math.Max(0,count-1);
            int first=Math.Max(0,Math.Min(last,selected));
            var range=new GroupBox{Text=selectedCount>1?"调整编号（当前多选 "+selectedCount.ToString()+" 张优先）":"调整编号",Left=8,Top=8,Width=394,Height=58};
            // NumericUpDown clamps its Value when Minimum or Maximum change. Because first is at
            // most last, the start box keeps its intended value.
            start=DialogUi.Number(range,84,22,108,first);start.Minimum=0;start.Maximum=last;
            end=DialogUi.Number(range,278,22,108,last);end.Minimum=0;end.Maximum=last;
            range.Controls.Add(new Label{Text="起始编号:",Left=12,Top=24,Width=64,Height=22,TextAlign=ContentAlignment.MiddleLeft});
            range.Controls.Add(new Label{Text="结束编号:",Left=206,Top=24,Width=64,Height=22,TextAlign=ContentAlignment.MiddleLeft});
            Controls.Add(range);
            var options=new GroupBox{Text="调整选项",Left=8,Top=72,Width=394,Height=81};
            options.Controls.Add(new Label{Text="调整类型:",Left=12,Top=24,Width=64,Height=22,TextAlign=ContentAlignment.MiddleLeft});
            mode.SetBounds(84,20,302,23);mode.DropDownStyle=ComboBoxStyle.DropDownList;mode.Items.AddRange(new object[]{"调整为设置的固定值","在原坐标基础上偏移"});mode.SelectedIndex=0;options.Controls.Add(mode);
            // The box range matches the short type, so the casts in XValue and YValue cannot
            // overflow.
            x=DialogUi.Number(options,92,49,100,xValue);x.Minimum=-32768;x.Maximum=32767;
            y=DialogUi.Number(options,286,49,100,yValue);y.Minimum=-32768;y.Maximum=32767;
            options.Controls.Add(new Label{Text="X坐标偏移:",Left=12,Top=51,Width=72,Height=22,TextAlign=ContentAlignment.MiddleLeft});
            options.Controls.Add(new Label{Text="Y坐标偏移:",Left=206,Top=51,Width=72,Height=22,TextAlign=ContentAlignment.MiddleLeft});
            Controls.Add(options);
            DialogUi.Buttons(this,240,326,164,"确认(&O)");
        }
    }

    internal sealed class ConvertDataDialog:Form
    {
        private readonly RadioButton[] types=new RadioButton[6];
        private readonly TextBox oldFile=new();
        private readonly TextBox newFile=new();
        private readonly TextBox password=new();
        public int ConversionType
        {
            // Returns the index of the checked radio, which follows the order of the labels array.
            // It falls back to 2, the radio checked by default, if none is checked.
            get{for(int i=0;i<types.Length;i++)if(types[i].Checked)return i;return 2;}
        }
        public string OldFile=>oldFile.Text.Trim();
        public string NewFile=>newFile.Text.Trim();
        public string Password=>password.Text;
        public ConvertDataDialog()
        {
            DialogUi.Configure(this,"数据转换",305,352);
            DialogPathCache.Restore(oldFile,"ConvertData.InputFile");
            DialogPathCache.Restore(newFile,"ConvertData.OutputFile");
            var grid=new GroupBox{Text="转换类型",Left=8,Top=8,Width=289,Height=105};
            var labels=new[]{"Wil -> Pak","Wis -> Pak","Wzl -> Pak","Wil -> Wzl","Pak -> Wil","Pak -> Wzl"};
            // The six radios sit in a 3-column grid. Column i%3 is 88 pixels wide and row i/3 is
            // 30 pixels high, so for example i=4 lands at (100,52). Only i==2 starts checked.
            for(int i=0;i<types.Length;i++)types[i]=DialogUi.Radio(grid,labels[i],12+i%3*88,22+i/3*30,i==2);
            Controls.Add(grid);
            Controls.Add(new Label{Text="旧文件:",Left=8,Top=121,AutoSize=true});
            oldFile.Left=8;oldFile.Top=139;oldFile.Width=264;Controls.Add(oldFile);
            var browseOld=new Button{Text="...",Left=273,Top=138,Width=24,Height=22};browseOld.Click+=BrowseOld;Controls.Add(browseOld);
            Controls.Add(new Label{Text="新文件:",Left=8,Top=165,AutoSize=true});
            newFile.Left=8;newFile.Top=183;newFile.Width=264;Controls.Add(newFile);
            var browseNew=new Button{Text="...",Left=273,Top=182,Width=24,Height=22};browseNew.Click+=BrowseNew;Controls.Add(browseNew);
            var passwordGroup=new GroupBox{Text="设置密码",Left=8,Top=248,Width=289,Height=49};
            // The password box starts with the default text. Unlike the compose dialog, nothing
            // here locks it or resets it later.
            password.Text="JalveLin";
            DialogUi.LabelBefore(passwordGroup,"密码:",8,22,password,18,8);
            Controls.Add(passwordGroup);
            DialogUi.Buttons(this,51,174,301,"转换");
        }
        private void BrowseOld(object? sender,EventArgs e)
        {
            var path=DialogPathCache.SelectOpenFile(this,"ConvertData.InputFile","传奇资源文件|*.wil;*.wis;*.wzl;*.pak|所有文件|*.*","选择待转换文件");
            if(path!=null)oldFile.Text=path;
        }
        private void BrowseNew(object? sender,EventArgs e)
        {
            var path=DialogPathCache.SelectSaveFile(this,"ConvertData.OutputFile","ETmir2资源文件 (*.pak)|*.pak|WZL资源文件 (*.wzl)|*.wzl|所有文件|*.*","pak","选择转换后文件");
            if(path!=null)newFile.Text=path;
        }
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // There is no validation here, and empty paths are not cached, so a blank field leaves
            // the earlier remembered path in place.
            if(DialogResult==DialogResult.OK)
            {
                if(!string.IsNullOrWhiteSpace(OldFile))DialogPathCache.Set("ConvertData.InputFile",OldFile);
                if(!string.IsNullOrWhiteSpace(NewFile))DialogPathCache.Set("ConvertData.OutputFile",NewFile);
            }
            base.OnFormClosing(e);
        }
    }
}
