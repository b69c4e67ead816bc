{
    'name': 'GarnoTra Report Designer',
    'version': '{v}.0.1.3.0',
    'summary': 'Reports laid out in the GarnoTra Report Designer',
    'category': 'Productivity',
    'depends': ['base', 'web'],
    'data': [
        'security/{access}',
        'views/design_views.xml',
    ],
    'installable': True,
    'license': 'Other proprietary',
}
