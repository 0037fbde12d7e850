/*
 * Describes the wizard's window as XAML: a fixed-size window with no system frame. Its 44-pixel
 * top row acts as the caption, and below it sit a sidebar, a content column and a footer of Back,
 * Cancel and Next buttons. The content column stacks six pages, Pg0 to Pg5, in one Grid cell; only
 * Pg0 lacks Visibility='Collapsed', so the App shows a page by switching these. The overlays
 * Modal, Media, About, Viewer, UpdateBox and Dialog each fill the whole window and start collapsed
 * through the Dim style. Because later children of a Grid draw on top, these overlays cover the
 * pages, and the last one declared, Dialog, draws above the others when several are visible.
 */
namespace PlaybookWizard.Core.Chrome
{
    // The window's markup, kept as text because the App has no .xaml files. Theme.Fill puts the
    // theme's %TOKEN%s in before XamlReader.Parse reads it. Attributes use single quotes so the
    // markup can sit in a verbatim string as it is. Every x:Name here is looked up by the App, and
    // the keyed styles are the ones it finds with FindResource.
    public static class Markup
    {
        /// <summary>
        /// StaticResource looks only at resources declared above the point of use, so Outline must
        /// come before Primary, Small and the unkeyed Button style, and Card before Modal. The
        /// unkeyed Button style gives every button without an explicit Style the Outline look. The
        /// caption height of 44 matches the first row's height, so that row drags the window, and
        /// BtnClose opts back into hit testing to stay clickable. %RADIUS% fills both CornerRadius
        /// and RadiusX, so it must be a single number, for example 8, and not a four-part value.
        /// The Bar template's PART_Track and PART_Indicator let ProgressBar size the fill from its
        /// value.
        /// </summary>
        public const string Window = @"<Window xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml'
 Title='LORVITOR Wizard' Width='%WIDTH%' Height='%HEIGHT%' WindowStartupLocation='CenterScreen' WindowStyle='None' ResizeMode='CanMinimize'
 AllowDrop='True' Background='%BG%' Foreground='%TEXT%' FontFamily='%FONT%' FontSize='%FONTSIZE%' UseLayoutRounding='True'>
 <WindowChrome.WindowChrome><WindowChrome CaptionHeight='44' ResizeBorderThickness='0' GlassFrameThickness='0' CornerRadius='0' UseAeroCaptionButtons='False'/></WindowChrome.WindowChrome>
 <Window.Resources>
  <Style x:Key='Outline' TargetType='Button'>
   <Setter Property='Foreground' Value='%TEXT%'/><Setter Property='Background' Value='Transparent'/>
   <Setter Property='BorderBrush' Value='%BORDER%'/><Setter Property='BorderThickness' Value='1'/>
   <Setter Property='Padding' Value='18,8'/><Setter Property='Cursor' Value='Hand'/>
   <Setter Property='Template'><Setter.Value><ControlTemplate TargetType='Button'>
    <Border x:Name='B' Background='{TemplateBinding Background}' BorderBrush='{TemplateBinding BorderBrush}' BorderThickness='{TemplateBinding BorderThickness}'
     CornerRadius='%BTNRADIUS%' Padding='{TemplateBinding Padding}'><ContentPresenter HorizontalAlignment='Center' VerticalAlignment='Center'/></Border>
    <ControlTemplate.Triggers>
     <Trigger Property='IsMouseOver' Value='True'><Setter TargetName='B' Property='Opacity' Value='0.8'/></Trigger>
     <Trigger Property='IsEnabled' Value='False'><Setter TargetName='B' Property='Opacity' Value='0.4'/></Trigger>
    </ControlTemplate.Triggers></ControlTemplate></Setter.Value></Setter>
  </Style>
  <Style x:Key='Primary' TargetType='Button' BasedOn='{StaticResource Outline}'>
   <Setter Property='Background' Value='%ACCENT%'/><Setter Property='BorderBrush' Value='%ACCENT%'/>
   <Setter Property='Foreground' Value='%ACCENTTEXT%'/><Setter Property='FontWeight' Value='SemiBold'/>
  </Style>
  <Style x:Key='Small' TargetType='Button' BasedOn='{StaticResource Outline}'><Setter Property='Padding' Value='10,4'/><Setter Property='FontSize' Value='12'/></Style>
  <Style TargetType='Button' BasedOn='{StaticResource Outline}'/>
  <Style TargetType='CheckBox'><Setter Property='Foreground' Value='%TEXT%'/><Setter Property='Margin' Value='0,5'/></Style>
  <Style TargetType='TextBox'><Setter Property='Background' Value='%SURFACE2%'/><Setter Property='Foreground' Value='%TEXT%'/><Setter Property='CaretBrush' Value='%TEXT%'/><Setter Property='BorderBrush' Value='%BORDER%'/><Setter Property='Padding' Value='6,4'/></Style>
  <Style TargetType='PasswordBox'><Setter Property='Background' Value='%SURFACE2%'/><Setter Property='Foreground' Value='%TEXT%'/><Setter Property='CaretBrush' Value='%TEXT%'/><Setter Property='BorderBrush' Value='%BORDER%'/><Setter Property='Padding' Value='6,4'/></Style>
  <Style x:Key='OptRadio' TargetType='RadioButton'>
   <Setter Property='Foreground' Value='%TEXT%'/><Setter Property='Cursor' Value='Hand'/>
   <Setter Property='Template'><Setter.Value><ControlTemplate TargetType='RadioButton'>
    <Border x:Name='B' Background='%SURFACE%' BorderBrush='%BORDER%' BorderThickness='1.5' CornerRadius='%RADIUS%' Padding='14,9'><ContentPresenter VerticalAlignment='Center'/></Border>
    <ControlTemplate.Triggers>
     <Trigger Property='IsMouseOver' Value='True'><Setter TargetName='B' Property='Background' Value='%SURFACE2%'/></Trigger>
     <Trigger Property='IsChecked' Value='True'><Setter TargetName='B' Property='BorderBrush' Value='%ACCENT%'/><Setter TargetName='B' Property='Background' Value='%SURFACE2%'/></Trigger>
    </ControlTemplate.Triggers></ControlTemplate></Setter.Value></Setter>
  </Style>
  <Style x:Key='OptCheck' TargetType='CheckBox'>
   <Setter Property='Foreground' Value='%TEXT%'/><Setter Property='Cursor' Value='Hand'/>
   <Setter Property='Template'><Setter.Value><ControlTemplate TargetType='CheckBox'>
    <Border x:Name='B' Background='%SURFACE%' BorderBrush='%BORDER%' BorderThickness='1.5' CornerRadius='%RADIUS%' Padding='14,9'>
     <DockPanel>
      <Border x:Name='Box' Width='18' Height='18' CornerRadius='4' BorderBrush='%MUTED%' BorderThickness='1.5' Margin='0,0,12,0' VerticalAlignment='Center'>
       <Path x:Name='Tick' Data='M 3,7.5 L 6,10.5 L 12,4.5' Stroke='%ACCENTTEXT%' StrokeThickness='2' Visibility='Collapsed'/>
      </Border>
      <ContentPresenter VerticalAlignment='Center'/>
     </DockPanel>
    </Border>
    <ControlTemplate.Triggers>
     <Trigger Property='IsMouseOver' Value='True'><Setter TargetName='B' Property='Background' Value='%SURFACE2%'/></Trigger>
     <Trigger Property='IsChecked' Value='True'><Setter TargetName='B' Property='BorderBrush' Value='%ACCENT%'/><Setter TargetName='Box' Property='Background' Value='%ACCENT%'/><Setter TargetName='Box' Property='BorderBrush' Value='%ACCENT%'/><Setter TargetName='Tick' Property='Visibility' Value='Visible'/></Trigger>
    </ControlTemplate.Triggers></ControlTemplate></Setter.Value></Setter>
  </Style>
  <Style x:Key='EditionPill' TargetType='RadioButton'>
   <Setter Property='Foreground' Value='%TEXT%'/><Setter Property='Cursor' Value='Hand'/><Setter Property='Margin' Value='0,0,6,6'/>
   <Setter Property='Template'><Setter.Value><ControlTemplate TargetType='RadioButton'>
    <Border x:Name='B' BorderBrush='%BORDER%' Background='Transparent' BorderThickness='1' CornerRadius='14' Padding='12,4'><ContentPresenter/></Border>
    <ControlTemplate.Triggers>
     <Trigger Property='IsChecked' Value='True'><Setter TargetName='B' Property='Background' Value='%ACCENT%'/><Setter TargetName='B' Property='BorderBrush' Value='%ACCENT%'/><Setter Property='Foreground' Value='%ACCENTTEXT%'/></Trigger>
    </ControlTemplate.Triggers></ControlTemplate></Setter.Value></Setter>
  </Style>
  <Style x:Key='Bar' TargetType='ProgressBar'>
   <Setter Property='Height' Value='6'/>
   <Setter Property='Template'><Setter.Value><ControlTemplate TargetType='ProgressBar'>
    <Grid>
     <Border x:Name='PART_Track' CornerRadius='3' Background='%SURFACE2%'/>
     <Border x:Name='PART_Indicator' HorizontalAlignment='Left' CornerRadius='3' Background='%ACCENT%' ClipToBounds='True'>
      <Rectangle x:Name='Shine' Width='140' HorizontalAlignment='Left'>
       <Rectangle.RenderTransform><TranslateTransform X='-140'/></Rectangle.RenderTransform>
       <Rectangle.Fill><LinearGradientBrush StartPoint='0,0' EndPoint='1,0'><GradientStop Color='#00FFFFFF' Offset='0'/><GradientStop Color='#70FFFFFF' Offset='0.5'/><GradientStop Color='#00FFFFFF' Offset='1'/></LinearGradientBrush></Rectangle.Fill>
      </Rectangle>
     </Border>
    </Grid></ControlTemplate></Setter.Value></Setter>
  </Style>
  <Style x:Key='Card' TargetType='Border'>
   <Setter Property='Background' Value='%SURFACE%'/><Setter Property='BorderBrush' Value='%BORDER%'/><Setter Property='BorderThickness' Value='1'/>
   <Setter Property='CornerRadius' Value='%RADIUS%'/><Setter Property='Padding' Value='18,14'/>
  </Style>
  <Style x:Key='Modal' TargetType='Border' BasedOn='{StaticResource Card}'>
   <Setter Property='HorizontalAlignment' Value='Center'/><Setter Property='VerticalAlignment' Value='Center'/><Setter Property='Padding' Value='24,20'/><Setter Property='Margin' Value='0,36'/>
  </Style>
  <Style x:Key='Dim' TargetType='Grid'><Setter Property='Background' Value='#A6000000'/><Setter Property='Visibility' Value='Collapsed'/></Style>
  <Style x:Key='Muted' TargetType='TextBlock'><Setter Property='Foreground' Value='%MUTED%'/><Setter Property='TextWrapping' Value='Wrap'/></Style>
  <Style x:Key='Head' TargetType='TextBlock'><Setter Property='FontWeight' Value='SemiBold'/><Setter Property='FontSize' Value='15'/><Setter Property='TextWrapping' Value='Wrap'/></Style>
  <Style x:Key='Big' TargetType='TextBlock'><Setter Property='FontFamily' Value='%DISPLAYFONT%'/><Setter Property='FontSize' Value='%TITLESIZE%'/><Setter Property='FontWeight' Value='SemiBold'/><Setter Property='TextWrapping' Value='Wrap'/></Style>
 </Window.Resources>
 <Grid>
  <Image x:Name='BgImage' Stretch='UniformToFill' Opacity='%BGOPACITY%' IsHitTestVisible='False'/>
  <Grid>
   <Grid.RowDefinitions><RowDefinition Height='44'/><RowDefinition/></Grid.RowDefinitions>
   <DockPanel Margin='16,0,8,0'>
    <Button x:Name='BtnClose' DockPanel.Dock='Right' Style='{StaticResource Small}' BorderThickness='0' Content='✕' ToolTip='Close' VerticalAlignment='Center' WindowChrome.IsHitTestVisibleInChrome='True'/>
    <Image x:Name='TitleIcon' Width='18' Height='18' Margin='0,0,8,0'/>
    <TextBlock x:Name='TitleText' VerticalAlignment='Center' Foreground='%MUTED%' TextTrimming='CharacterEllipsis'/>
   </DockPanel>
   <Grid Grid.Row='1'>
    <Grid.ColumnDefinitions><ColumnDefinition x:Name='ColLeft' Width='240'/><ColumnDefinition/><ColumnDefinition x:Name='ColRight' Width='0'/></Grid.ColumnDefinitions>
    <Border x:Name='Sidebar' Background='%SIDEBAR%' BorderBrush='%BORDER%' BorderThickness='1' CornerRadius='%RADIUS%' Margin='12,0,0,22' Padding='12,16'>
     <DockPanel>
      <StackPanel DockPanel.Dock='Bottom'>
       <Button x:Name='BtnAbout' Style='{StaticResource Small}' Content='About' HorizontalAlignment='Left'/>
       <TextBlock x:Name='SidebarVersion' Style='{StaticResource Muted}' FontSize='11' Margin='2,8,0,0'/>
      </StackPanel>
      <StackPanel x:Name='SidebarPb' DockPanel.Dock='Top' Margin='6,0,0,14'>
       <TextBlock x:Name='SidebarPbName' FontWeight='SemiBold' TextTrimming='CharacterEllipsis'/>
       <TextBlock x:Name='SidebarPbVersion' Style='{StaticResource Muted}' FontSize='12'/>
       <Button x:Name='BtnSite' Style='{StaticResource Small}' HorizontalAlignment='Left' Margin='0,8,0,0' Visibility='Collapsed'/>
      </StackPanel>
      <StackPanel x:Name='StepsPanel'/>
     </DockPanel>
    </Border>
    <DockPanel Grid.Column='1' Margin='28,0,28,18' MaxWidth='%CONTENTW%'>
     <Grid x:Name='PageHeader' DockPanel.Dock='Top' Margin='0,4,0,18'>
      <Grid.ColumnDefinitions><ColumnDefinition Width='Auto'/><ColumnDefinition/></Grid.ColumnDefinitions>
      <Border Width='44' Height='44' CornerRadius='%RADIUS%' Background='%SURFACE2%' VerticalAlignment='Top' Margin='0,0,14,0'>
       <Path x:Name='PageIcon' Width='20' Height='20' Stroke='%ACCENT%' StrokeThickness='1.6' StrokeStartLineCap='Round' StrokeEndLineCap='Round' StrokeLineJoin='Round'/>
      </Border>
      <StackPanel Grid.Column='1'>
       <TextBlock x:Name='PageEyebrow' FontSize='11' FontWeight='SemiBold' Foreground='%MUTED%'/>
       <TextBlock x:Name='PageTitle' Style='{StaticResource Big}'/>
       <TextBlock x:Name='PageSub' Style='{StaticResource Muted}'/>
      </StackPanel>
     </Grid>
     <DockPanel x:Name='Footer' DockPanel.Dock='Bottom' Margin='0,14,0,0'>
      <Button x:Name='BtnNext' DockPanel.Dock='Right' Style='{StaticResource Primary}' Content='Next' MinWidth='96' Margin='8,0,0,0'/>
      <Button x:Name='BtnCancel' DockPanel.Dock='Right' Content='Cancel' Margin='8,0,0,0'/>
      <Button x:Name='BtnBack' DockPanel.Dock='Right' Content='Back'/>
      <TextBlock x:Name='FooterText' Style='{StaticResource Muted}' VerticalAlignment='Center'/>
     </DockPanel>
     <Grid>
      <StackPanel x:Name='Pg0' VerticalAlignment='Center'>
       <Image x:Name='WelcomeLogo' Height='56' HorizontalAlignment='Left' Margin='0,0,0,14'/>
       <TextBlock x:Name='WelcomeTitle' Style='{StaticResource Big}'/>
       <TextBlock x:Name='WelcomeText' Style='{StaticResource Muted}' Margin='0,6,0,18'/>
       <Border x:Name='PbCard' Style='{StaticResource Card}' Margin='0,0,0,12' Visibility='Collapsed'>
        <DockPanel>
         <Button x:Name='BtnClearPb' DockPanel.Dock='Right' Style='{StaticResource Small}' Content='Remove' ToolTip='Remove from the list' VerticalAlignment='Center'/>
         <StackPanel><TextBlock x:Name='PbCardTitle' Style='{StaticResource Head}'/><TextBlock x:Name='PbCardSub' Style='{StaticResource Muted}'/></StackPanel>
        </DockPanel>
       </Border>
       <Border x:Name='UpdateRow' Style='{StaticResource Card}' BorderBrush='%WARNING%' Margin='0,0,0,12' Visibility='Collapsed'>
        <DockPanel>
         <Button x:Name='BtnUpdatePb' DockPanel.Dock='Right' Style='{StaticResource Small}' Content='Download' VerticalAlignment='Center' Margin='12,0,0,0'/>
         <TextBlock x:Name='UpdateText' TextWrapping='Wrap' VerticalAlignment='Center'/>
        </DockPanel>
       </Border>
       <Grid MinHeight='118'>
        <Rectangle x:Name='DropDash' Stroke='%BORDER%' Fill='%SURFACE%' StrokeThickness='1.5' StrokeDashArray='4 3' RadiusX='%RADIUS%' RadiusY='%RADIUS%'/>
        <StackPanel VerticalAlignment='Center' HorizontalAlignment='Center' Margin='12'>
         <TextBlock Text='Drop a .apbx file here, or' Style='{StaticResource Muted}' HorizontalAlignment='Center' Margin='0,0,0,10'/>
         <WrapPanel HorizontalAlignment='Center'>
          <Button x:Name='BtnOpenFile' Style='{StaticResource Primary}' Content='Open a playbook' Margin='4'/>
          <Button x:Name='BtnOnline' Content='Get one online' Margin='4'/>
          <Button x:Name='BtnOtherPb' Content='Other playbooks' Margin='4'/>
         </WrapPanel>
        </StackPanel>
       </Grid>
       <TextBlock x:Name='WelcomeVersion' Style='{StaticResource Muted}' FontSize='11' Margin='0,14,0,0'/>
       <Popup x:Name='OnlinePopup' PlacementTarget='{Binding ElementName=BtnOnline}' StaysOpen='False' AllowsTransparency='True'>
        <Border Style='{StaticResource Card}' Padding='6'><ScrollViewer MaxHeight='380' VerticalScrollBarVisibility='Auto'><StackPanel x:Name='OnlineList'/></ScrollViewer></Border>
       </Popup>
       <Popup x:Name='OtherPopup' PlacementTarget='{Binding ElementName=BtnOtherPb}' StaysOpen='False' AllowsTransparency='True'>
        <Border Style='{StaticResource Card}' Padding='6'><ScrollViewer MaxHeight='380' VerticalScrollBarVisibility='Auto'><StackPanel x:Name='OtherList' MinWidth='300'/></ScrollViewer></Border>
       </Popup>
      </StackPanel>
      <ScrollViewer x:Name='Pg1' VerticalScrollBarVisibility='Auto' Visibility='Collapsed'>
       <StackPanel>
        <Border Style='{StaticResource Card}'>
         <StackPanel>
          <TextBlock x:Name='OvTitle' Style='{StaticResource Head}' FontSize='18'/>
          <TextBlock x:Name='OvVersion' Style='{StaticResource Muted}'/>
          <TextBlock x:Name='OvDesc' TextWrapping='Wrap' LineHeight='20' Margin='0,10,0,0'/>
          <TextBlock x:Name='OvSite' Margin='0,10,0,0' Visibility='Collapsed'/>
         </StackPanel>
        </Border>
        <Border x:Name='OvUpgrade' Style='{StaticResource Card}' Margin='0,12,0,0' Visibility='Collapsed'><TextBlock x:Name='OvUpgradeText' TextWrapping='Wrap'/></Border>
       </StackPanel>
      </ScrollViewer>
      <DockPanel x:Name='Pg2' Visibility='Collapsed'>
       <DockPanel DockPanel.Dock='Bottom' Margin='0,10,0,0'>
        <Button x:Name='BtnRecheck' DockPanel.Dock='Right' Style='{StaticResource Small}' Content='Check again'/>
        <TextBlock x:Name='ReqSummary' Style='{StaticResource Muted}' VerticalAlignment='Center'/>
       </DockPanel>
       <Border x:Name='PrepareRow' DockPanel.Dock='Bottom' Style='{StaticResource Card}' BorderBrush='%WARNING%' Margin='0,10,0,0' Visibility='Collapsed'>
        <DockPanel>
         <Button x:Name='BtnPrepare' DockPanel.Dock='Right' Style='{StaticResource Primary}' Content='Prepare' VerticalAlignment='Center' Margin='12,0,0,0'/>
         <TextBlock x:Name='PrepareText' TextWrapping='Wrap' VerticalAlignment='Center'/>
        </DockPanel>
       </Border>
       <ScrollViewer VerticalScrollBarVisibility='Auto'><StackPanel x:Name='ReqList'/></ScrollViewer>
      </DockPanel>
      <ScrollViewer x:Name='Pg3' VerticalScrollBarVisibility='Auto' Visibility='Collapsed'>
       <StackPanel>
        <Border Style='{StaticResource Card}'>
         <StackPanel>
          <DockPanel>
           <Button x:Name='BtnSelectOptions' DockPanel.Dock='Right' Style='{StaticResource Primary}' Content='Select options' VerticalAlignment='Center' Margin='12,0,0,0'/>
           <StackPanel><TextBlock Text='Options' Style='{StaticResource Head}'/><TextBlock x:Name='CfgSub' Style='{StaticResource Muted}'/></StackPanel>
          </DockPanel>
          <TextBlock x:Name='CfgNotice' Style='{StaticResource Muted}' Margin='0,10,0,0' Text='Look the options over once before you install.'/>
          <StackPanel x:Name='CfgSummary' Margin='0,10,0,0'><WrapPanel x:Name='ChoiceChips'/></StackPanel>
         </StackPanel>
        </Border>
        <Border Style='{StaticResource Card}' Margin='0,10,0,0'>
         <DockPanel>
          <Button x:Name='BtnApps' DockPanel.Dock='Right' Content='Pick apps' VerticalAlignment='Center' Margin='12,0,0,0'/>
          <StackPanel><TextBlock Text='Apps' Style='{StaticResource Head}'/><TextBlock x:Name='AppsSummary' Style='{StaticResource Muted}'/></StackPanel>
         </DockPanel>
        </Border>
        <Popup x:Name='AppsPopup' PlacementTarget='{Binding ElementName=BtnApps}' StaysOpen='False' AllowsTransparency='True'>
         <Border Style='{StaticResource Card}' Width='340'>
          <DockPanel>
           <Button x:Name='BtnAppsClear' DockPanel.Dock='Bottom' Style='{StaticResource Small}' Content='Clear' HorizontalAlignment='Right' Margin='0,8,0,0'/>
           <ScrollViewer MaxHeight='320' VerticalScrollBarVisibility='Auto'><StackPanel x:Name='AppsList'/></ScrollViewer>
          </DockPanel>
         </Border>
        </Popup>
        <CheckBox x:Name='ChkRestore' IsChecked='True' Margin='2,14,0,0' Content='Make a restore point first'/>
        <WrapPanel Margin='0,8,0,0'>
         <Button x:Name='BtnSaveChoices' Style='{StaticResource Small}' Content='Save choices' Margin='0,0,8,0'/>
         <Button x:Name='BtnLoadChoices' Style='{StaticResource Small}' Content='Load choices' Margin='0,0,10,0'/>
         <TextBlock x:Name='ChoicesNote' Style='{StaticResource Muted}' VerticalAlignment='Center'/>
        </WrapPanel>
        <Border x:Name='MediaRow' Style='{StaticResource Card}' Margin='0,12,0,0'>
         <DockPanel>
          <Button x:Name='BtnMedia' DockPanel.Dock='Right' Content='Make media' VerticalAlignment='Center' Margin='12,0,0,0'/>
          <StackPanel><TextBlock Text='Install media' Style='{StaticResource Head}'/><TextBlock Style='{StaticResource Muted}' Text='A USB stick or a new ISO that installs Windows with this playbook and your choices.'/></StackPanel>
         </DockPanel>
        </Border>
       </StackPanel>
      </ScrollViewer>
      <StackPanel x:Name='Pg4' VerticalAlignment='Center' Visibility='Collapsed'>
       <DockPanel>
        <TextBlock x:Name='RunPct' DockPanel.Dock='Right' FontWeight='SemiBold'/>
        <TextBlock x:Name='RunStatus' FontSize='16' FontWeight='SemiBold' TextTrimming='CharacterEllipsis'/>
       </DockPanel>
       <ProgressBar x:Name='RunBar' Style='{StaticResource Bar}' Margin='0,10'/>
       <TextBlock x:Name='RunHint' Style='{StaticResource Muted}'/>
       <TextBlock x:Name='ProgressTextBox' TextWrapping='Wrap' LineHeight='20' Margin='0,18,0,0'/>
      </StackPanel>
      <StackPanel x:Name='Pg5' VerticalAlignment='Center' Visibility='Collapsed'>
       <Border x:Name='DoneIconBox' Width='72' Height='72' CornerRadius='36' HorizontalAlignment='Left' Background='%SUCCESS%'>
        <Path x:Name='DoneIcon' Stroke='%ACCENTTEXT%' StrokeThickness='5' StrokeStartLineCap='Round' StrokeEndLineCap='Round' StrokeLineJoin='Round'/>
       </Border>
       <TextBlock x:Name='DoneTitle' Style='{StaticResource Big}' Margin='0,18,0,0'/>
       <TextBlock x:Name='DoneText' Style='{StaticResource Muted}' Margin='0,6,0,0'/>
       <WrapPanel Margin='0,12,0,0'>
        <Button x:Name='BtnOpenLog' Style='{StaticResource Small}' Content='Open the log' Margin='0,0,8,0' Visibility='Collapsed'/>
        <Button x:Name='BtnBugReport' Style='{StaticResource Small}' Content='Save a bug report'/>
       </WrapPanel>
       <Border Style='{StaticResource Card}' Margin='0,20,0,0'>
        <StackPanel>
         <TextBlock x:Name='RestartTitle' Style='{StaticResource Head}'/>
         <TextBlock x:Name='RestartText' Style='{StaticResource Muted}'/>
         <ProgressBar x:Name='RestartBar' Style='{StaticResource Bar}' Margin='0,10,0,0' Visibility='Collapsed'/>
        </StackPanel>
       </Border>
      </StackPanel>
     </Grid>
    </DockPanel>
   </Grid>
  </Grid>
  <Grid x:Name='Modal' Style='{StaticResource Dim}'>
   <Border x:Name='ModalCard' Style='{StaticResource Modal}' Width='560'>
    <DockPanel>
     <StackPanel DockPanel.Dock='Top' Margin='0,0,0,14'>
      <TextBlock x:Name='OptEyebrow' FontSize='11' FontWeight='SemiBold' Foreground='%MUTED%'/>
      <TextBlock x:Name='OptTitle' Style='{StaticResource Head}' FontSize='18'/>
      <TextBlock x:Name='OptSub' Style='{StaticResource Muted}'/>
     </StackPanel>
     <StackPanel DockPanel.Dock='Bottom' Orientation='Horizontal' HorizontalAlignment='Right' Margin='0,14,0,0'>
      <Button x:Name='BtnOptCancel' Content='Cancel'/>
      <Button x:Name='BtnOptBack' Content='Back' Margin='8,0,0,0'/>
      <Button x:Name='BtnOptNext' Style='{StaticResource Primary}' Content='Next' Margin='8,0,0,0'/>
     </StackPanel>
     <TextBlock x:Name='OptBottom' DockPanel.Dock='Bottom' Style='{StaticResource Muted}' Margin='0,10,0,0'/>
     <ScrollViewer VerticalScrollBarVisibility='Auto'><StackPanel x:Name='OptList'/></ScrollViewer>
    </DockPanel>
   </Border>
  </Grid>
  <Grid x:Name='Media' Style='{StaticResource Dim}'>
   <Border x:Name='MediaCard' Style='{StaticResource Modal}' Width='600'>
    <DockPanel>
     <TextBlock DockPanel.Dock='Top' Text='Make install media' Style='{StaticResource Head}' FontSize='18' Margin='0,0,0,10'/>
     <DockPanel DockPanel.Dock='Bottom' Margin='0,14,0,0'>
      <Button x:Name='BtnMediaGo' DockPanel.Dock='Right' Style='{StaticResource Primary}' Content='Create' Margin='8,0,0,0'/>
      <Button x:Name='BtnMediaCancel' DockPanel.Dock='Right' Content='Cancel'/>
      <TextBlock x:Name='MediaNote' Foreground='%WARNING%' TextWrapping='Wrap' VerticalAlignment='Center'/>
     </DockPanel>
     <StackPanel x:Name='MediaWork' DockPanel.Dock='Top' Visibility='Collapsed'>
      <TextBlock x:Name='MediaStatus' FontWeight='SemiBold'/>
      <ProgressBar x:Name='MediaBar' Style='{StaticResource Bar}' Margin='0,10'/>
      <TextBlock x:Name='MediaDetail' Style='{StaticResource Muted}'/>
     </StackPanel>
     <ScrollViewer x:Name='MediaForm' VerticalScrollBarVisibility='Auto'>
      <StackPanel Margin='0,0,6,0'>
       <TextBlock Text='Where to put it' FontWeight='SemiBold' Margin='0,0,0,6'/>
       <StackPanel x:Name='MediaTargets'/>
       <TextBlock Text='After Windows is installed' FontWeight='SemiBold' Margin='0,8,0,6'/>
       <StackPanel x:Name='MediaModes'/>
       <TextBlock Text='Drivers' FontWeight='SemiBold' Margin='0,8,0,6'/>
       <StackPanel x:Name='MediaDrivers'/>
       <DockPanel Margin='0,0,0,6'>
        <Button x:Name='BtnBackupDrivers' DockPanel.Dock='Right' Style='{StaticResource Small}' Content='Back up this PC’s drivers' Margin='10,0,0,0'/>
        <TextBlock x:Name='BackupNote' Style='{StaticResource Muted}' FontSize='12' VerticalAlignment='Center'/>
       </DockPanel>
       <CheckBox x:Name='ChkNoWuDrivers' Content='Don’t let Windows Update replace these drivers'/>
       <CheckBox x:Name='ChkWifi' Content='Add this PC’s Wi-Fi networks'/>
       <CheckBox x:Name='ChkUnattend' Content='Answer Windows Setup’s questions'/>
       <StackPanel x:Name='MediaSetupOpts' Margin='24,4,0,0' Visibility='Collapsed'>
        <TextBlock Text='Local account (blank: Setup asks)' Style='{StaticResource Muted}'/>
        <TextBox x:Name='TxtAccount' Margin='0,4,0,6'/>
        <TextBlock Text='Password (blank: none)' Style='{StaticResource Muted}'/>
        <PasswordBox x:Name='PwdAccount' Margin='0,4,0,6'/>
        <CheckBox x:Name='ChkSkipScreens' Content='Skip the agreement, privacy and registration screens'/>
        <CheckBox x:Name='ChkLocale'><TextBlock x:Name='ChkLocaleText' TextWrapping='Wrap'/></CheckBox>
        <CheckBox x:Name='ChkBypass' Content='Skip the TPM, Secure Boot and RAM checks'/>
        <TextBlock Text='Edition' Style='{StaticResource Muted}' Margin='0,8,0,4'/>
        <WrapPanel x:Name='EditionPills'/>
       </StackPanel>
      </StackPanel>
     </ScrollViewer>
    </DockPanel>
   </Border>
  </Grid>
  <Grid x:Name='About' Style='{StaticResource Dim}'>
   <Border x:Name='AboutCard' Style='{StaticResource Modal}' Width='520'>
    <StackPanel>
     <TextBlock Text='LORVITOR Wizard' Style='{StaticResource Head}' FontSize='18'/>
     <TextBlock x:Name='AboutVersion' Style='{StaticResource Muted}'/>
     <Border Background='%BG%' CornerRadius='8' Padding='12,10' Margin='0,14,0,0'><TextBlock x:Name='AboutDetails' FontFamily='Cascadia Mono, Consolas' FontSize='12' TextWrapping='Wrap'/></Border>
     <WrapPanel Margin='0,12,0,0'>
      <Button x:Name='BtnCopyDetails' Style='{StaticResource Small}' Content='Copy details' Margin='0,0,6,6'/>
      <Button x:Name='BtnCopyDiscord' Style='{StaticResource Small}' Content='Copy the Discord name' Margin='0,0,6,6'/>
      <Button x:Name='BtnAboutBugReport' Style='{StaticResource Small}' Content='Save a bug report' Margin='0,0,6,6'/>
      <Button x:Name='BtnLicenses' Style='{StaticResource Small}' Content='Licenses' Margin='0,0,6,6'/>
     </WrapPanel>
     <DockPanel Margin='0,8,0,0'>
      <Button x:Name='BtnAboutClose' DockPanel.Dock='Right' Content='Close'/>
      <TextBlock x:Name='AboutNote' Style='{StaticResource Muted}' VerticalAlignment='Center'/>
     </DockPanel>
    </StackPanel>
   </Border>
  </Grid>
  <Grid x:Name='Viewer' Style='{StaticResource Dim}'>
   <Border x:Name='ViewerCard' Style='{StaticResource Modal}' Width='640'>
    <DockPanel>
     <DockPanel DockPanel.Dock='Top' Margin='0,0,0,12'>
      <Button x:Name='BtnViewerClose' DockPanel.Dock='Right' Content='Close' VerticalAlignment='Top'/>
      <StackPanel><TextBlock x:Name='ViewerTitle' Style='{StaticResource Head}' FontSize='18'/><TextBlock x:Name='ViewerSub' Style='{StaticResource Muted}'/></StackPanel>
     </DockPanel>
     <ScrollViewer x:Name='ViewerScroll' VerticalScrollBarVisibility='Auto'><StackPanel x:Name='ViewerBody' Margin='0,0,6,0'/></ScrollViewer>
    </DockPanel>
   </Border>
  </Grid>
  <Grid x:Name='UpdateBox' Style='{StaticResource Dim}'>
   <Border x:Name='UpdateCard' Style='{StaticResource Modal}' Width='480'>
    <StackPanel>
     <TextBlock x:Name='UpdTitle' Style='{StaticResource Head}' FontSize='18'/>
     <TextBlock x:Name='UpdSize' Style='{StaticResource Muted}'/>
     <ScrollViewer MaxHeight='200' Margin='0,10,0,0' VerticalScrollBarVisibility='Auto'><TextBlock x:Name='UpdNotes' TextWrapping='Wrap'/></ScrollViewer>
     <ProgressBar x:Name='UpdBar' Style='{StaticResource Bar}' Margin='0,12,0,0' Visibility='Collapsed'/>
     <TextBlock x:Name='UpdStatus' Style='{StaticResource Muted}' Margin='0,6,0,0'/>
     <StackPanel Orientation='Horizontal' HorizontalAlignment='Right' Margin='0,14,0,0'>
      <Button x:Name='BtnUpdLater' Content='Later'/>
      <Button x:Name='BtnUpdNow' Style='{StaticResource Primary}' Content='Update now' Margin='8,0,0,0'/>
     </StackPanel>
    </StackPanel>
   </Border>
  </Grid>
  <Grid x:Name='Dialog' Style='{StaticResource Dim}'>
   <Border x:Name='DialogCard' Style='{StaticResource Modal}' Width='480'>
    <StackPanel>
     <DockPanel>
      <Border x:Name='DlgIconBox' Width='40' Height='40' CornerRadius='20' VerticalAlignment='Top' Margin='0,0,14,0'>
       <Path x:Name='DlgIconPath' Width='20' Height='20' StrokeThickness='1.8' StrokeStartLineCap='Round' StrokeEndLineCap='Round' StrokeLineJoin='Round'/>
      </Border>
      <StackPanel><TextBlock x:Name='DlgTitle' Style='{StaticResource Head}' FontSize='17'/><TextBlock x:Name='DlgSub' Style='{StaticResource Muted}'/></StackPanel>
     </DockPanel>
     <TextBlock x:Name='DlgText' TextWrapping='Wrap' LineHeight='20' Margin='0,14,0,0'/>
     <Border x:Name='DlgPointsBox' Background='%BG%' CornerRadius='8' Padding='14,12,14,4' Margin='0,12,0,0'><StackPanel x:Name='DlgPoints'/></Border>
     <StackPanel Orientation='Horizontal' HorizontalAlignment='Right' Margin='0,18,0,0'>
      <Button x:Name='BtnDlgNo' Content='Cancel'/>
      <Button x:Name='BtnDlgYes' Style='{StaticResource Primary}' Content='OK' Margin='8,0,0,0'/>
     </StackPanel>
    </StackPanel>
   </Border>
  </Grid>
 </Grid>
</Window>";
    }
}
