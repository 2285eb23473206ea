// The companion-maps part: ControlWindow.WorkspaceNavigate calls window.workspaceCompanion(true|false) when the Control Center opens or leaves its Companion page.
window.workspaceCompanion=function(on){document.body.classList.toggle('show-companion',on);};
