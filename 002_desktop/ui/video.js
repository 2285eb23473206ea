// The control window's shell: shows what ControlWindow.PublishShellState posts, posts the action names ShellAction reads.
function post(message){window.chrome.webview.postMessage(message);}
function text(id,value){document.getElementById(id).textContent=value==null?'':value;}
document.addEventListener('click',function(e){var b=e.target.closest('[data-action]');if(b)post(b.dataset.action);});
document.querySelector('.chrome').addEventListener('mousedown',function(e){if(e.target.tagName!=='BUTTON')post('drag');});
document.getElementById('video').addEventListener('change',function(){post('video');});
function render(s){
 var body=document.body,companion=body.classList.contains('show-companion');
 body.className=['show-home','show-setup','show-logs','show-help','show-airports'][s.section]||'show-home';
 body.classList.toggle('show-companion',companion);body.classList.toggle('managed',s.workspace);body.classList.toggle('busy',s.busy);
 text('version',s.version);text('session',s.session);text('telemetry',s.telemetry);text('aircraft',s.aircraft);
 document.getElementById('video').checked=s.video;document.getElementById('video').parentNode.hidden=s.workspace;
 document.querySelectorAll('#homeStart,#setupStart').forEach(function(b){b.dataset.action=s.serverOnline?'stop':'start';b.textContent=s.serverOnline?'Stop ATLAS':'Start ATLAS';});
 document.querySelectorAll('#homeUpdate,#setupUpdate').forEach(function(b){b.dataset.action=s.workspace?'workspace-update':'update';});
 var u=s.update;text('updateDetail',u.detail+(u.version?' ('+u.version+')':'')+(u.total?' '+u.received+' / '+u.total+' bytes':''));
 document.getElementById('updateProgress').value=u.percent;
 document.getElementById('applyUpdate').hidden=u.stage!=='available';document.getElementById('cancelUpdate').hidden=u.stage!=='downloading';
 text('airspace',s.settings.airportProcedureMode==='CLASS_D'?'Class D everywhere':'Realistic airspaces');text('sfoUnits',s.settings.andersenSfoUnits);
 if(s.section===2){var log=document.getElementById('log');log.textContent=s.log;log.scrollTop=log.scrollHeight;}
 atlasSetupFeedback(s);
}
window.chrome.webview.addEventListener('message',function(e){render(e.data);});
