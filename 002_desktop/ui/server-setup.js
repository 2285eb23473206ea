// The setup part: fills the form from PublishShellState's settings and posts it in the {type:"settings"} shape ShellAction reads.
function setupValue(id){return document.getElementById(id).value;}
function setupChecked(id){return document.getElementById(id).checked;}
function setupSettings(){
 return {type:'settings',coalition:setupValue('setupCoalition'),profile:setupValue('setupProfile'),server:setupValue('setupServer'),password:setupValue('setupPassword'),
  dcsInstallRoot:setupValue('setupDcsInstall'),andersenSfoUnits:setupValue('setupSfoUnits'),airportProcedureMode:setupValue('setupAirspaceMode'),
  sessionMode:setupValue('setupMode'),autoSrs:setupChecked('setupAutoSrs'),voice:setupChecked('setupVoice')};
}
document.getElementById('setupForm').addEventListener('change',function(){post(JSON.stringify(setupSettings()));});
document.getElementById('saveSetup').addEventListener('click',function(){post(JSON.stringify(setupSettings()));post('save-settings');});
document.getElementById('showEamPassword').addEventListener('click',function(){var p=document.getElementById('setupPassword');p.type=p.type==='password'?'text':'password';this.textContent=p.type==='password'?'Show':'Hide';});
function setupField(id,prop,value){var n=document.getElementById(id);if(n!==document.activeElement)n[prop]=value;}
window.atlasSetupFeedback=function(s){
 var t=s.settings,m=document.getElementById('setupMessage');
 m.dataset.state=t.state;m.textContent=t.result||'';
 setupField('setupCoalition','value',t.coalition);setupField('setupProfile','value',t.profile);setupField('setupServer','value',t.server);
 setupField('setupDcsInstall','value',t.dcsInstallRoot);setupField('setupSfoUnits','value',t.andersenSfoUnits);setupField('setupAirspaceMode','value',t.airportProcedureMode);
 setupField('setupMode','value',t.sessionMode);setupField('setupAutoSrs','checked',t.autoSrs);setupField('setupVoice','checked',t.voice);
 document.getElementById('setupRememberEam').checked=t.rememberPassword;document.getElementById('setupPassword').placeholder=t.password?'Saved':'';
 text('srsState',t.srsState);text('voiceProvider',t.voiceProvider);text('speech',(s.enhancedSpeech?'Enhanced speech':'')+(s.speechPreview?' (preview)':''));
 var d=document.getElementById('dcsInstallMessage');d.textContent=t.dcsInstallMessage||'';d.classList.toggle('attention',t.dcsInstallNeedsAttention);
};
