// Section buttons of an environment page: bt1 users, bt2 software, bt3 data, bt4 configuration,
// bt5 apps, bt6 folders, bt7 all sections.
$(function () {
  var sections = {
    bt1: '#userdata', bt2: '#software', bt3: '#dataSection', bt4: '#cfgSection',
    bt5: '#appsSection', bt6: '#folders'
  };

  function show(id) {
    $('.btn2').removeClass('active');
    $('#' + id).addClass('active');
    if (sections[id]) {
      $('.section').hide();
      $(sections[id]).show();
    } else {
      $('.section').show();
    }
  }

  $('.btn2').on('click', function () { show(this.id); });
  show('bt6');
});
